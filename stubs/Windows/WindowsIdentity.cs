// Stand-in for System.Security.Principal.WindowsIdentity and its SafeAccessTokenHandle, which throw
// PlatformNotSupportedException off Windows. The current identity is the process's effective
// user, named "<machine>\<user>" as Windows names local accounts; inside a pipe's RunAsClient,
// which switches the effective user to the pipe client's, it is the client. An identity's access
// token names its user (by user id); RunImpersonatedAsync runs the work as that user the way
// Windows impersonates: the identity flows with the work's async calls (GetCurrent answers with
// it), while the process itself, and any program it starts, keeps the service's own user.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace System.Security.Principal
{
    public sealed class WindowsIdentity : IDisposable
    {
        private static readonly AsyncLocal<WindowsIdentity?> Impersonated = new();

        private readonly uint _userId;

        private WindowsIdentity(string name, uint userId)
        {
            Name = name;
            _userId = userId;
        }

        public string Name { get; }

        /// <summary>
        /// A token for this identity's user.
        /// </summary>
        public SafeAccessTokenHandle AccessToken => new((IntPtr)(_userId + 1L));

        public static WindowsIdentity GetCurrent()
        {
            var impersonated = Impersonated.Value;
            return impersonated != null
                ? new WindowsIdentity(impersonated.Name, impersonated._userId)
                : new WindowsIdentity($@"{Environment.MachineName}\{Environment.UserName}", geteuid());
        }

        /// <summary>
        /// Runs the work as the token's user; the caller's identity comes back when it ends.
        /// </summary>
        public static async Task RunImpersonatedAsync(SafeAccessTokenHandle safeAccessTokenHandle, Func<Task> func)
        {
            ArgumentNullException.ThrowIfNull(safeAccessTokenHandle);
            ArgumentNullException.ThrowIfNull(func);
            if (safeAccessTokenHandle.IsInvalid || safeAccessTokenHandle.IsClosed)
            {
                throw new ArgumentException("Invalid token for impersonation.", nameof(safeAccessTokenHandle));
            }

            var userId = (uint)(safeAccessTokenHandle.DangerousGetHandle().ToInt64() - 1);
            var user = getpwuid(userId);
            if (user == IntPtr.Zero)
            {
                throw new ArgumentException($"No user with id {userId}.", nameof(safeAccessTokenHandle));
            }

            // The first field of struct passwd is the user's name.
            var name = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(user));
            Impersonated.Value = new WindowsIdentity($@"{Environment.MachineName}\{name}", userId);
            await func().ConfigureAwait(false);
        }

        public void Dispose()
        {
        }

        [DllImport("libc")]
        private static extern uint geteuid();

        [DllImport("libc")]
        private static extern IntPtr getpwuid(uint uid);
    }
}

namespace Microsoft.Win32.SafeHandles
{
    /// <summary>
    /// A user's access token: here the user id plus one, so that zero stays the invalid handle.
    /// </summary>
    public sealed class SafeAccessTokenHandle : System.Runtime.InteropServices.SafeHandle
    {
        public SafeAccessTokenHandle() : base(IntPtr.Zero, true)
        {
        }

        public SafeAccessTokenHandle(IntPtr handle) : base(IntPtr.Zero, true)
        {
            SetHandle(handle);
        }

        public static SafeAccessTokenHandle InvalidHandle => new(IntPtr.Zero);

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => true;
    }
}
