namespace Shared.Client.Service;

/// <summary>
/// Accepts the connections of user interfaces and serves each of them.
/// </summary>
public interface IServiceListener : IDisposable
{
    /// <summary>
    /// Raised when a connected interface asked the client to quit.
    /// </summary>
    event Action? OnShutdown;

    void Start();

    /// <summary>
    /// True when a connected interface answered within the timeout.
    /// </summary>
    Task<bool> PingAsync(int timeoutMilliseconds);
}
