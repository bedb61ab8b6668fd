using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// A mode that runs as a Windows service.
    /// </summary>
    public abstract class BaseHeadlessApplication : IWindowsApplication
    {
        /// <summary>
        /// A service logs to its own file in the logs folder; a valid registry level overrides
        /// the command-line one.
        /// </summary>
        public static void SetupServiceLog(LogLevel parsedLogLevel, string logName)
        {
            Log.Logger = new FileLog(ProgramPaths.GetLogsPath(), logName);
            Log.Level = parsedLogLevel;
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            throw new NotImplementedException("issue 10");
        }

        public bool UpgradeRequired()
        {
            throw new NotImplementedException("issue 10");
        }

        public Task MigrateAsync()
        {
            throw new NotImplementedException("issue 10");
        }

        public abstract WindowsLogicConfiguration CreateConfiguration();

        public int CheckRequirements(WindowsLogicConfiguration configuration)
        {
            throw new NotImplementedException("issue 10");
        }

        public Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic versionLogic)
        {
            throw new NotImplementedException("issue 10");
        }

        public abstract Task<int> Start(WindowsLogicConfiguration windowsConfig);
    }
}
