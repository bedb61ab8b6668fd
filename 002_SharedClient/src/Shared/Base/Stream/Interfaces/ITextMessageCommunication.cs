namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A text channel: each read returns one message without its line end; sent text carries its
/// own line ends.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    Task<string> ReadMessageAsync();

    void SendMessage(string message);

    Task SendMessageAsync(string message);
}
