using System.Configuration;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;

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

        /// <summary>
        /// The more verbose of the saved level (the configurator's "set -l") and the command-line
        /// one, as the desktop client does.
        /// </summary>
        public void SetupLog(LogLevel parsedLogLevel)
        {
            var savedLogLevel = new SettingsManager().LogLevel;
            SetupServiceLog(savedLogLevel < parsedLogLevel ? savedLogLevel : parsedLogLevel, "service");
        }

        public bool UpgradeRequired()
            => Settings.Default.UpgradeRequired;

        /// <summary>
        /// Runs the system migrations, then takes the settings of the earlier version over.
        /// </summary>
        public async Task MigrateAsync()
        {
            await MigrationShared.RunMigrationAsync(MigrateType.System).ConfigureAwait(false);

            Settings.Default.Reload();
            try
            {
                Settings.Default.Upgrade();
            }
            catch (ConfigurationErrorsException ex)
            {
                Log.Warn($"Failed to upgrade the service configuration because: {ex.Message}. Skipping upgrade.");
                Shared.Utility.Filesystem.RemoveFileIfExists(ex.Filename);
            }

            Settings.Default.UpgradeRequired = false;
            Settings.Default.HasPendingVersionUpdate = false;
            Settings.Default.Save();
            Log.Debug("Migration finished");
        }

        public abstract WindowsLogicConfiguration CreateConfiguration();

        /// <summary>
        /// The services leave the device id retriever unset: then nothing is required.
        /// </summary>
        public int CheckRequirements(WindowsLogicConfiguration configuration)
        {
            return configuration.DeviceIdRetriever is null
                ? 0
                : WindowsApplication.CheckRegularApplicationRequirements(configuration.DeviceIdRetriever);
        }

        /// <summary>
        /// The services update through their client logic, so they leave the configuration's
        /// update logic unset: then no update is started here.
        /// </summary>
        public async Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic versionLogic)
        {
            if (versionLogic is null || !versionLogic.HasPendingVersionUpdate())
            {
                return false;
            }

            var (isUpdating, _) = await versionLogic.StartUpdatingAsync().ConfigureAwait(false);
            return isUpdating;
        }

        public abstract Task<int> Start(WindowsLogicConfiguration windowsConfig);
    }
}
