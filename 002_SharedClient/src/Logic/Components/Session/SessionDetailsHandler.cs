namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Holds the session details for the web UI and tells it when they changed.
/// </summary>
public class SessionDetailsHandler
{
    public event Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    public void WebStatusUpdated()
    {
        OnWebStatusUpdated?.Invoke();
    }
}
