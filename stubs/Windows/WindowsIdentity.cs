// Stand-in for System.Security.Principal.WindowsIdentity, which throws
// PlatformNotSupportedException off Windows. The current identity is the process's effective
// user, named "<machine>\<user>" as Windows names local accounts; inside a pipe's RunAsClient,
// which switches the effective user to the pipe client's, it is the client.
using Microsoft.Win32.SafeHandles;

namespace System.Security.Principal
{
    public sealed class WindowsIdentity : IDisposable
    {
        private WindowsIdentity(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public SafeAccessTokenHandle AccessToken => throw new NotImplementedException("issue 11");

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity($@"{Environment.MachineName}\{Environment.UserName}");
        }

        public static Task RunImpersonatedAsync(SafeAccessTokenHandle safeAccessTokenHandle, Func<Task> func)
        {
            throw new NotImplementedException("issue 11");
        }

        public void Dispose()
        {
        }
    }
}
