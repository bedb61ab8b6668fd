namespace Shared.Base.Stream.Interfaces;

public delegate void ConnectionOpenDelegate(ICommunication communication);

/// <summary>
/// Accepts connections and hands each one on through OnConnectionOpen.
/// </summary>
public interface ICommunicationServer : IDisposable
{
    event ConnectionOpenDelegate OnConnectionOpen;

    bool IsDisposed { get; }

    void Start();
}
