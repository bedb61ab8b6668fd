// Stand-in for Windows file access control (FileInfo.GetAccessControl/SetAccessControl,
// FileSecurity, FileSystemAccessRule), which throws PlatformNotSupportedException off Windows.
// A file's rules are read from and written to its Unix mode: one rule each for its owner (named
// as WindowsIdentity names the current user, since the program only changes files it created),
// its group ("Users") and everyone else ("Everyone"). Inheritance has no Unix counterpart.
// The extensions stand in namespace Stratus.WindowsClient, so that the program's calls find them
// before the framework's extensions of the same name.
using System.Security.Principal;

namespace System.Security.AccessControl
{
    public sealed class FileSystemAccessRule
    {
        public FileSystemAccessRule(string identity, FileSystemRights fileSystemRights, AccessControlType type)
        {
            Identity = identity;
            FileSystemRights = fileSystemRights;
            AccessControlType = type;
        }

        public string Identity { get; }

        public FileSystemRights FileSystemRights { get; }

        public AccessControlType AccessControlType { get; }
    }

    public sealed class FileSecurity
    {
        internal const string GroupName = "Users";
        internal const string OthersName = "Everyone";

        private readonly List<FileSystemAccessRule> _rules = new();

        internal FileSecurity(UnixFileMode mode)
        {
            AddFromBits(WindowsIdentity.GetCurrent().Name, (int)mode >> 6);
            AddFromBits(GroupName, (int)mode >> 3);
            AddFromBits(OthersName, (int)mode);
        }

        public bool AreAccessRulesProtected { get; private set; }

        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance)
        {
            AreAccessRulesProtected = isProtected;
        }

        public IReadOnlyList<FileSystemAccessRule> GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            return _rules.ToList();
        }

        public bool RemoveAccessRule(FileSystemAccessRule rule)
        {
            return _rules.Remove(rule);
        }

        public void AddAccessRule(FileSystemAccessRule rule)
        {
            _rules.Add(rule);
        }

        /// <summary>
        /// The Unix mode the allow rules give; a deny rule takes its rights away again.
        /// </summary>
        internal UnixFileMode ToMode()
        {
            var owner = WindowsIdentity.GetCurrent().Name;
            int Bits(string identity)
            {
                var allowed = Rights(identity, AccessControlType.Allow) & ~Rights(identity, AccessControlType.Deny);
                return (allowed.HasFlag(FileSystemRights.ReadData) ? 4 : 0) |
                       (allowed.HasFlag(FileSystemRights.WriteData) ? 2 : 0) |
                       (allowed.HasFlag(FileSystemRights.ExecuteFile) ? 1 : 0);
            }

            return (UnixFileMode)((Bits(owner) << 6) | (Bits(GroupName) << 3) | Bits(OthersName));
        }

        private FileSystemRights Rights(string identity, AccessControlType type)
        {
            return _rules.Where(r => r.AccessControlType == type && string.Equals(r.Identity, identity, StringComparison.OrdinalIgnoreCase))
                .Aggregate((FileSystemRights)0, (rights, rule) => rights | rule.FileSystemRights);
        }

        private void AddFromBits(string identity, int bits)
        {
            var rights = ((bits & 4) != 0 ? FileSystemRights.Read : 0) |
                         ((bits & 2) != 0 ? FileSystemRights.Write : 0) |
                         ((bits & 1) != 0 ? FileSystemRights.ExecuteFile : 0);
            if (rights != 0)
            {
                _rules.Add(new FileSystemAccessRule(identity, rights, AccessControlType.Allow));
            }
        }
    }
}

namespace Stratus.WindowsClient
{
    using System.Security.AccessControl;

    public static class FileSystemAclExtensions
    {
        public static FileSecurity GetAccessControl(this FileInfo fileInfo)
        {
            return new FileSecurity(File.GetUnixFileMode(fileInfo.FullName));
        }

        public static void SetAccessControl(this FileInfo fileInfo, FileSecurity fileSecurity)
        {
            File.SetUnixFileMode(fileInfo.FullName, fileSecurity.ToMode());
        }
    }
}
