/*
 * Starts the client's business logic in the service process and, alongside it, applies an update
 * staged for the next reboot. Run starts StartClientInstallation on the thread pool without
 * awaiting it, then awaits the inherited business-logic start, and when blocking is set it also
 * waits for that thread. A registry value names a marker file, and an install is attempted only if
 * that file exists.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Shared.Client.App;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Plap;

public class PlapApp : ApplicationContext
{
    public PlapApp(LogicFactory logicFactory) : base(logicFactory, false)
    {
    }

    public async Task Run(bool blocking = false)
    {
        _ = Task.Run(StartClientInstallation);
        
        // We have to wait for business logic thread to start or plap service will stop without waiting
        await StartBusinessLogic();

        if (blocking)
        {
            await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        }
    }

    private static void StartClientInstallation()
    {
        var result = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery,
            RegistryView.Default);

        if (string.IsNullOrEmpty(result))
        {
            return;
        }

        if (!File.Exists(result))
        {
            return;
        }

        try
        {
            // The marker file is deleted next whether the install succeeded or threw, so the next
            // start tries again only if the delete fails.
            InstallOnReboot.Install();
        }
        catch (Exception e)
        {
            Log.Warn($"could not install the update waiting for the reboot with reason {e.Message}");
        }
        
        try
        {
            File.Delete(result);
        }
        catch (Exception e)
        {
            Log.Warn($"could not remove reboot file with reason {e.Message}");
        }
    }
}
