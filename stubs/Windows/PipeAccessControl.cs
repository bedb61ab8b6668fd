// Stand-in for Windows pipe access control (SecurityIdentifier, PipeAccessRule, PipeSecurity,
// NamedPipeServerStreamAcl), which throws PlatformNotSupportedException off Windows. A pipe is a
// Unix socket here, and its rules become the socket file's mode: a rule that allows reading and
// writing to a group that stands for every local user (interactive, authenticated, users,
// everyone) opens the socket to all users; otherwise only its owner (and root) may connect.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.Security.Principal
{
    public sealed class SecurityIdentifier
    {
        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid)
        {
            SidType = sidType;
        }

        public WellKnownSidType SidType { get; }

        /// <summary>
        /// Whether the SID stands for every user who can log on to this machine.
        /// </summary>
        internal bool IsEveryLocalUser => SidType is WellKnownSidType.InteractiveSid or WellKnownSidType.WorldSid
            or WellKnownSidType.AuthenticatedUserSid or WellKnownSidType.BuiltinUsersSid;
    }
}

namespace System.IO.Pipes
{
    public sealed class PipeAccessRule
    {
        public PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type)
        {
            Identity = identity;
            PipeAccessRights = rights;
            AccessControlType = type;
        }

        public SecurityIdentifier Identity { get; }

        public PipeAccessRights PipeAccessRights { get; }

        public AccessControlType AccessControlType { get; }
    }

    public sealed class PipeSecurity
    {
        internal List<PipeAccessRule> Rules { get; } = new();

        public void AddAccessRule(PipeAccessRule rule)
        {
            Rules.Add(rule);
        }
    }

    public static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity? pipeSecurity, HandleInheritability inheritability = HandleInheritability.None,
            PipeAccessRights additionalAccessRights = default)
        {
            var stream = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode,
                options, inBufferSize, outBufferSize);
            var everyone = pipeSecurity?.Rules.Any(rule => rule.AccessControlType == AccessControlType.Allow &&
                                                           rule.Identity.IsEveryLocalUser &&
                                                           rule.PipeAccessRights.HasFlag(PipeAccessRights.ReadWrite)) ?? true;
            // The socket exists from construction on, so its mode is set before any client can
            // connect.
            var socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
            File.SetUnixFileMode(socketPath, everyone
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
                  UnixFileMode.OtherRead | UnixFileMode.OtherWrite
                : UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return stream;
        }
    }
}
