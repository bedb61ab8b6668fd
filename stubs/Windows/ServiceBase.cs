// Stand-in for the Windows service host (System.ServiceProcess.ServiceBase), which throws
// PlatformNotSupportedException off Windows. Run calls OnStart with the command line's
// arguments, keeps the process running until SIGTERM or SIGINT, then calls OnStop.
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
    public class ServiceBase : IDisposable
    {
        public string ServiceName { get; set; } = "";

        public bool CanStop { get; set; } = true;

        public static void Run(ServiceBase service)
        {
            using var stopped = new ManualResetEventSlim();
            void Stop(PosixSignalContext context)
            {
                // The process stays up until OnStop has run.
                context.Cancel = true;
                stopped.Set();
            }

            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
            service.OnStart(Environment.GetCommandLineArgs()[1..]);
            stopped.Wait();
            service.OnStop();
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public void Dispose()
        {
        }
    }
}
