// Stand-in for the Windows service host (System.ServiceProcess.ServiceBase), which throws
// PlatformNotSupportedException off Windows. Run calls OnStart with the command line's
// arguments, keeps the process running until SIGTERM or SIGINT, then calls OnStop. A service that
// handles session changes hears of each desktop session that logs on or off: the sessions are
// those of systemd-logind (/run/systemd/sessions, or the folder EVSATIX_SESSIONS_DIR names), and
// a session's id is its logind id, which is a number for the sessions of a seat.
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
    public class ServiceBase : IDisposable
    {
        public string ServiceName { get; set; } = "";

        public bool CanStop { get; set; } = true;

        public bool CanHandleSessionChangeEvent { get; set; }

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
            using var watching = new CancellationTokenSource();
            var watcher = service.CanHandleSessionChangeEvent
                ? Task.Run(() => service.WatchSessionsAsync(watching.Token))
                : Task.CompletedTask;
            stopped.Wait();
            watching.Cancel();
            watcher.ContinueWith(_ => { }).Wait();
            service.OnStop();
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }

        private async Task WatchSessionsAsync(CancellationToken token)
        {
            // Sessions that exist at the start are not reported, as Windows reports only changes.
            var known = ReadSessions();
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                var current = ReadSessions();
                foreach (var id in current.Except(known))
                {
                    OnSessionChange(new SessionChangeDescription(SessionChangeReason.SessionLogon, id));
                }

                foreach (var id in known.Except(current))
                {
                    OnSessionChange(new SessionChangeDescription(SessionChangeReason.SessionLogoff, id));
                }

                known = current;
            }
        }

        private static HashSet<int> ReadSessions()
        {
            var folder = Environment.GetEnvironmentVariable("EVSATIX_SESSIONS_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = "/run/systemd/sessions";
            }

            if (!Directory.Exists(folder))
            {
                return new HashSet<int>();
            }

            return Directory.EnumerateFiles(folder)
                .Select(Path.GetFileName)
                .Select(name => int.TryParse(name, out var id) ? id : -1)
                .Where(id => id >= 0)
                .ToHashSet();
        }

        public void Dispose()
        {
        }
    }

    public enum SessionChangeReason
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9,
    }

    public readonly struct SessionChangeDescription
    {
        internal SessionChangeDescription(SessionChangeReason reason, int id)
        {
            Reason = reason;
            SessionId = id;
        }

        public SessionChangeReason Reason { get; }

        public int SessionId { get; }
    }
}
