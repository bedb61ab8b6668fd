namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Installs a client update that waited for the machine to restart.
/// </summary>
public static class InstallOnReboot
{
    public static void Install()
    {
        throw new NotImplementedException("issue 12");
    }
}
