/*
 * Runs the updater as a Windows service. It logs to a service log named "updater" and makes sure
 * an event log source exists. It then writes one entry and hands an UpdateService to the service
 * host.
 */
using Shared.Debug;
using Shared.Service;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.Updater.Service;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;
using System.Diagnostics;

namespace Stratus.WindowsClient.Application
{
    public class UpdaterApplication: BaseEmptyApplication
    {
        public override void SetupLog(LogLevel parsedLogLevel)
        {
          BaseHeadlessApplication.SetupServiceLog(parsedLogLevel, "updater");
        }

        public override Task<int> Start(WindowsLogicConfiguration windowsConfig)
        {
            try
            {
                // Any failure creating the source or writing the entry is swallowed, so event log
                // problems never block the service start.
                if (!EventLog.SourceExists("EvsatixUpdateService"))
                {
                    EventLog.CreateEventSource("EvsatixUpdateService", "Application");
                }

                EventLog.WriteEntry("EvsatixUpdateService", "Updater service initialized.", EventLogEntryType.Information);
            }
            catch
            {
            }

            WindowsService.Start(new UpdateService(), "EvsatixUpdateService");
            // The result is always 0 once WindowsService.Start returns.
            return Task.FromResult(0);
        }
    }
}
