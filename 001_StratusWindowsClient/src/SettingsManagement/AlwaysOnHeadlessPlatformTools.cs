using Shared.Client.App.Interfaces;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// The always-on service runs whoever uses the desktop, and keeps no browser cookies.
/// </summary>
public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set
        {
        }
    }

    public void ClearCookies()
    {
    }
}
