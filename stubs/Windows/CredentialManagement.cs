// Stand-in for the CredentialManagement package (Credential, CredentialSet over the Windows
// Credential Manager), which is not served and calls advapi32 Cred* functions. Each OS user's
// credentials are one JSON file, readable by that user only, in the folder that
// EVSATIX_CREDENTIAL_DIR names (default: <config folder>/EvsatixHost/credentials), mapping each
// target to its type, persistence, user name and password. Targets match case-insensitively, as
// Windows matches them; a set's filter may end in '*' to match every target with that prefix.
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CredentialManagement
{
    public enum CredentialType
    {
        None = 0,
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4,
    }

    public enum PersistanceType
    {
        Session = 1,
        LocalComputer = 2,
        Enterprise = 3,
    }

    public class Credential : IDisposable
    {
        public string? Username { get; set; }

        public string? Password { get; set; }

        public string? Target { get; set; }

        public CredentialType Type { get; set; } = CredentialType.Generic;

        /// <summary>
        /// Session is written to the JSON file like the other persistence kinds, so an entry saved
        /// with it is still there after the user logs off, unlike Windows, which keeps session
        /// credentials only for the logon session.
        /// </summary>
        public PersistanceType PersistanceType { get; set; } = PersistanceType.Session;

        /// <summary>
        /// Creates or overwrites the entry under Target.
        /// </summary>
        public bool Save()
        {
            var target = RequireTarget();
            return CredentialStore.Update(entries =>
            {
                CredentialStore.Remove(entries, target);
                entries[target] = new JsonObject
                {
                    ["type"] = Type.ToString(),
                    ["persistance"] = PersistanceType.ToString(),
                    ["username"] = Username,
                    ["password"] = Password,
                };
                return true;
            }, true);
        }

        /// <summary>
        /// False, with user name and password left as they are, when no entry exists.
        /// </summary>
        public bool Load()
        {
            var target = RequireTarget();
            var entry = CredentialStore.Update(entries => CredentialStore.Find(entries, target), false);
            if (entry is null)
            {
                return false;
            }

            Fill(entry.Value.Key, entry.Value.Value);
            return true;
        }

        /// <summary>
        /// False when no entry exists.
        /// </summary>
        public bool Delete()
        {
            var target = RequireTarget();
            return CredentialStore.Update(entries => CredentialStore.Remove(entries, target), true);
        }

        public void Dispose()
        {
        }

        internal void Fill(string target, JsonNode? entry)
        {
            Target = target;
            Username = entry?["username"]?.GetValue<string>();
            Password = entry?["password"]?.GetValue<string>();
            Type = Enum.TryParse<CredentialType>(entry?["type"]?.GetValue<string>(), out var type) ? type : CredentialType.Generic;
            PersistanceType = Enum.TryParse<PersistanceType>(entry?["persistance"]?.GetValue<string>(), out var persistance)
                ? persistance
                : PersistanceType.LocalComputer;
        }

        private string RequireTarget()
        {
            if (string.IsNullOrEmpty(Target))
            {
                throw new InvalidOperationException("Target must be specified.");
            }

            return Target;
        }
    }

    public class CredentialSet : IEnumerable<Credential>, IDisposable
    {
        private readonly List<Credential> _credentials = new();

        public CredentialSet(string filter)
        {
            Filter = filter;
        }

        public string Filter { get; }

        public CredentialSet Load()
        {
            var prefix = Filter.EndsWith('*') ? Filter[..^1] : null;
            _credentials.Clear();
            _credentials.AddRange(CredentialStore.Update(entries => entries
                .Where(pair => prefix is null
                    ? string.Equals(pair.Key, Filter, StringComparison.OrdinalIgnoreCase)
                    : pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(pair =>
                {
                    var credential = new Credential();
                    credential.Fill(pair.Key, pair.Value);
                    return credential;
                })
                .ToList(), false));
            return this;
        }

        public IEnumerator<Credential> GetEnumerator() => _credentials.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    internal static class CredentialStore
    {
        private static readonly object FileLock = new();

        internal static T Update<T>(Func<JsonObject, T> action, bool save)
        {
            var file = Path.Combine(StoreFolder(), Environment.UserName + ".json");
            lock (FileLock)
            {
                var entries = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject() : new JsonObject();
                var result = action(entries);
                if (save)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    var temp = file + "." + Environment.ProcessId + ".tmp";
                    File.WriteAllText(temp, "");
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    File.WriteAllText(temp, entries.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(temp, file, true);
                }

                return result;
            }
        }

        internal static KeyValuePair<string, JsonNode?>? Find(JsonObject entries, string target)
        {
            foreach (var pair in entries)
            {
                if (string.Equals(pair.Key, target, StringComparison.OrdinalIgnoreCase))
                {
                    return pair;
                }
            }

            return null;
        }

        internal static bool Remove(JsonObject entries, string target)
        {
            var existing = Find(entries, target);
            return existing is not null && entries.Remove(existing.Value.Key);
        }

        private static string StoreFolder()
        {
            var folder = Environment.GetEnvironmentVariable("EVSATIX_CREDENTIAL_DIR");
            return string.IsNullOrEmpty(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsatixHost", "credentials")
                : folder;
        }
    }
}
