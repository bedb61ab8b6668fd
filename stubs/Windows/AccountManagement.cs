// Stand-in for System.DirectoryServices.AccountManagement's PrincipalContext, which throws
// PlatformNotSupportedException off Windows. A domain context connects to the domain's directory
// service as Windows finds it: a domain controller is a host that the domain's name resolves to
// and that accepts LDAP connections (port 389); ConnectedServer is the first that does. A domain
// without such a host gives PrincipalServerDownException. Other context types are not served.
using System.Net;
using System.Net.Sockets;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2,
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        private const int LdapPort = 389;
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

        public PrincipalContext(ContextType contextType, string? name)
        {
            if (contextType != ContextType.Domain)
            {
                throw new NotSupportedException($"Context type '{contextType}' is not served on this host.");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new PrincipalServerDownException("No domain is given.");
            }

            ConnectedServer = FindDomainController(name) ??
                              throw new PrincipalServerDownException($"The server for domain '{name}' could not be contacted.");
        }

        public string ConnectedServer { get; }

        public void Dispose()
        {
        }

        private static string? FindDomainController(string domain)
        {
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(domain);
            }
            catch (SocketException)
            {
                return null;
            }

            foreach (var address in addresses)
            {
                using var client = new TcpClient(address.AddressFamily);
                try
                {
                    var connecting = client.BeginConnect(address, LdapPort, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(ConnectTimeout))
                    {
                        continue;
                    }

                    client.EndConnect(connecting);
                }
                catch (SocketException)
                {
                    continue;
                }

                try
                {
                    return Dns.GetHostEntry(address).HostName;
                }
                catch (SocketException)
                {
                    return address.ToString();
                }
            }

            return null;
        }
    }
}
