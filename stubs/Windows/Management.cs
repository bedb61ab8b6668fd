// Stand-in for Windows Management Instrumentation queries (System.Management's
// ManagementObjectSearcher), which throw PlatformNotSupportedException off Windows. A query
// "SELECT <properties> FROM <class>" is answered for the classes the program reads, from their
// Linux counterparts: Win32_ComputerSystemProduct's UUID from the firmware
// (/sys/class/dmi/id/product_uuid, readable by root), Win32_ComputerSystem's Name, Domain and
// PartOfDomain from the host name (a machine is in a domain when its full name has one, as a
// joined machine's does; otherwise its domain is "WORKGROUP"). Other classes have no instances.
using System.Collections;
using System.Net;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object?> _properties;

        internal ManagementBaseObject(Dictionary<string, object?> properties)
        {
            _properties = new Dictionary<string, object?>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value)
            ? value
            : throw new ManagementException("Not found");
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _instances;

        internal ManagementObjectCollection(List<ManagementBaseObject> instances)
        {
            _instances = instances;
        }

        public int Count => _instances.Count;

        public IEnumerator GetEnumerator() => _instances.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = Query.Match(_queryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var instance = match.Groups["class"].Value.ToLowerInvariant() switch
            {
                "win32_computersystemproduct" => ComputerSystemProduct(),
                "win32_computersystem" => ComputerSystem(),
                _ => null,
            };
            return new ManagementObjectCollection(instance is null ? new() : new() { new ManagementBaseObject(instance) });
        }

        public void Dispose()
        {
        }

        private static Dictionary<string, object?> ComputerSystemProduct()
        {
            const string uuidFile = "/sys/class/dmi/id/product_uuid";
            string? uuid = null;
            try
            {
                uuid = File.ReadAllText(uuidFile).Trim().ToUpperInvariant();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Not readable for this user, or no firmware table: the property has no value.
            }

            return new Dictionary<string, object?> { ["UUID"] = uuid };
        }

        private static Dictionary<string, object?> ComputerSystem()
        {
            var name = Environment.MachineName;
            string fullName;
            try
            {
                fullName = Dns.GetHostEntry(name).HostName;
            }
            catch (Exception e) when (e is System.Net.Sockets.SocketException or ArgumentException)
            {
                fullName = name;
            }

            var dot = fullName.IndexOf('.');
            var domain = dot > 0 ? fullName[(dot + 1)..] : "";
            return new Dictionary<string, object?>
            {
                ["Name"] = name.ToUpperInvariant(),
                ["Domain"] = domain.Length > 0 ? domain : "WORKGROUP",
                ["PartOfDomain"] = domain.Length > 0,
            };
        }
    }
}
