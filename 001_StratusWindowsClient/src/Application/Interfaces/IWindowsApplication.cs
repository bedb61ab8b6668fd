using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;

namespace Stratus.WindowsClient.Application.Interfaces
{
    /// <summary>
    /// One mode of the program; the start runs SetupLog, MigrateAsync when UpgradeRequired,
    /// CreateConfiguration, CheckRequirements, CheckUpdateAvailableAsync and Start in that order.
    /// </summary>
    public interface IWindowsApplication
    {
        void SetupLog(LogLevel parsedLogLevel);

        bool UpgradeRequired();

        Task MigrateAsync();

        WindowsLogicConfiguration CreateConfiguration();

        int CheckRequirements(WindowsLogicConfiguration configuration);

        Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic versionLogic);

        Task<int> Start(WindowsLogicConfiguration windowsConfig);
    }
}
