namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A connected byte channel; reads return what arrived, with no framing.
/// </summary>
public interface ICommunication : IDisposable
{
    bool IsDisposed { get; }

    void Send(byte[] data);

    Task SendAsync(byte[] data);

    Task<byte[]> ReadAsync();

    byte[] Read(int extraTimeout = 0);

    void Connect(string ipAddress = null!);
}
