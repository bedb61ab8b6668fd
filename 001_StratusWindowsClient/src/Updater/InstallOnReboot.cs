using Microsoft.Win32;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Installer;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Installs a client update that waited for the machine to restart: the installer at the reboot
/// file location, run as the pre-logon update runs it, once it passes the signature check.
/// </summary>
public static class InstallOnReboot
{
    /// <summary>
    /// The arguments of the pre-logon update (WindowsPlapVersionUpdateLogic).
    /// </summary>
    private const string InstallerArgs = "/S /L /X";

    public static void Install()
    {
        var path = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery,
            RegistryView.Default);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Log.Warn($"No update waits for the reboot at '{path}'.");
            return;
        }

        if (!Verification.VerifyCert(path))
        {
            Log.Error("Could not verify certificate of the update waiting for the reboot");
            return;
        }

        Log.Info("Run the installer of the update waiting for the reboot");
        if (!InstallerUtils.RunInstaller(path, InstallerArgs, out var exitCode) || !InstallerUtils.VerifyExitCode(exitCode))
        {
            Log.Error($"The update waiting for the reboot failed with exit code: {exitCode}");
        }
    }
}
