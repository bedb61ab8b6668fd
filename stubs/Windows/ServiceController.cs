// Stand-in for System.ServiceProcess.ServiceController, which throws
// PlatformNotSupportedException off Windows. Services are systemd's service units, read with
// systemctl: a service's name is its unit name without ".service", its display name the unit's
// description, and its status comes from the unit's active state (active: Running, activating:
// StartPending, deactivating: StopPending, reloading: Running, anything else: Stopped). A name
// systemd does not know gives InvalidOperationException when its status is read; a host without
// systemctl gives Win32Exception, as a service manager that cannot be reached does.
using System.ComponentModel;
using System.Diagnostics;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        private ServiceController(string name, string displayName)
        {
            ServiceName = name;
            _displayName = displayName;
        }

        private string? _displayName;

        public string ServiceName { get; }

        public string DisplayName => _displayName ??= Show("Description");

        public ServiceControllerStatus Status => Show("ActiveState") switch
        {
            "active" or "reloading" => ServiceControllerStatus.Running,
            "activating" => ServiceControllerStatus.StartPending,
            "deactivating" => ServiceControllerStatus.StopPending,
            _ => ServiceControllerStatus.Stopped,
        };

        public static ServiceController[] GetServices()
        {
            var output = Systemctl("list-units", "--type=service", "--all", "--no-legend", "--plain", "--no-pager");
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length >= 1 && fields[0].EndsWith(".service", StringComparison.Ordinal))
                .Select(fields => new ServiceController(fields[0][..^".service".Length], fields.Length == 5 ? fields[4].Trim() : fields[0]))
                .ToArray();
        }

        public void Dispose()
        {
        }

        private string Show(string property)
        {
            var output = Systemctl("show", ServiceName + ".service", "--property=LoadState," + property, "--no-pager");
            var values = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1]);
            if (!values.TryGetValue("LoadState", out var loadState) || loadState == "not-found")
            {
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
            }

            return values.TryGetValue(property, out var value) ? value : "";
        }

        private static string Systemctl(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("systemctl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo) ?? throw new Win32Exception("The service manager cannot be reached.");
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
