using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Stratus.WindowsClient.Application.Interfaces;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// A mode without client logic: nothing to migrate, configure, check or update; subclasses
    /// set up their log and do their work in Start.
    /// </summary>
    public abstract class BaseEmptyApplication : IWindowsApplication
    {
        public abstract void SetupLog(LogLevel parsedLogLevel);

        public bool UpgradeRequired()
        {
            return false;
        }

        public Task MigrateAsync()
        {
            return Task.CompletedTask;
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            return new WindowsLogicConfiguration();
        }

        public int CheckRequirements(WindowsLogicConfiguration configuration)
        {
            return 0;
        }

        public Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic versionLogic)
        {
            return Task.FromResult(false);
        }

        public abstract Task<int> Start(WindowsLogicConfiguration windowsConfig);
    }
}
