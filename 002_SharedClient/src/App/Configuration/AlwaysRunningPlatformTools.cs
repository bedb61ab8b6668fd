using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Platform tools of a client that owns its device alone: it always runs, and there is nothing to
/// pause or clear.
/// </summary>
public class AlwaysRunningPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set { }
    }

    public void ClearCookies()
    {
    }
}
