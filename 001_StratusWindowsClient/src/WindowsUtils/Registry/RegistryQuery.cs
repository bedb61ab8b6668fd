/*
 * Splits a registry path into the root, subkey and value name that RegistryManager's static
 * methods use. The one-argument constructor takes the root from the text before the first
 * separator and passes the whole path on, so the key and value are parsed from the same string.
 */
using System.IO;
using System.Linq;

namespace Stratus.WindowsClient.WindowsUtils.Registry
{
    public class RegistryQuery
    {
        public readonly string Root;
        public readonly string Key; // Subkey path
        public readonly string Value;

        public RegistryQuery(string root, string key, string value)
        {
            Root = root;
            Key = key;
            Value = value;
        }

        public RegistryQuery(string path)
            : this(FindRoot(path), path)
        { }

        public RegistryQuery(string root, string path)
            : this(
                root,
                FindKey(path),
                FindValue(path))
        { }

        static string FindRoot(string query)
        {
            if (query.First() == Path.DirectorySeparatorChar) return "";
            var index = query.IndexOf(Path.DirectorySeparatorChar);
            return index == -1 ? "" : query[..index];

        }
        static string FindKey(string query)
        {
            if (string.IsNullOrEmpty(query) || query.LastIndexOf(@"\") == -1)
                return "";

            // FindKey drops the last segment and the first one; for example
            // "HKCU\Software\App\Mode" gives root "HKCU", key "Software\App" and value "Mode",
            // while "HKCU\Mode" gives an empty key.
            var key = query[..query.LastIndexOf(@"\")];
            var index = key.IndexOf(Path.DirectorySeparatorChar);
            if (index == -1) return "";
            key = key[index..];
            while (key.StartsWith(Path.DirectorySeparatorChar.ToString(), System.StringComparison.Ordinal))
            {
                key = key.Remove(0, 1);
            }
            return key;

        }

        static string FindValue(string query)
        {
            return Path.GetFileName(query);
        }
    }
}
