using System.ServiceProcess;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.Application.Service
{
    /// <summary>
    /// Runs a system service under the service host: OnStart starts it, OnStop disposes it.
    /// </summary>
    public class WindowsService : ServiceBase
    {
        private readonly ISystemService _service;

        public WindowsService(ISystemService service, string name)
        {
            _service = service;
            ServiceName = name;
            CanStop = true;
            // Session logon and logoff reach OnSessionChange only when asked for.
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Runs the service until the service host stops it.
        /// </summary>
        public static void Start(ISystemService service, string name)
        {
            Start(new WindowsService(service, name));
        }

        public static void Start(WindowsService service)
        {
            Run(service);
        }

        protected override void OnStart(string[] args)
        {
            Log.Info($"Starting service '{ServiceName}'.");
            _service.StartService().GetAwaiter().GetResult();
        }

        protected override void OnStop()
        {
            Log.Info($"Stopping service '{ServiceName}'.");
            _service.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
