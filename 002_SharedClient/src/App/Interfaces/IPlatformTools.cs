namespace Shared.Client.App.Interfaces;

/// <summary>
/// What the client needs from the desktop it runs on.
/// </summary>
public interface IPlatformTools
{
    /// <summary>
    /// False when another session owns the desktop and this client should stay idle.
    /// </summary>
    bool ShouldIBeRunning { get; }

    bool Pause { set; }

    void ClearCookies();
}
