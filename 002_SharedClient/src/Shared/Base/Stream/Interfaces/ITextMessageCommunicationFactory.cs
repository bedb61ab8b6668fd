namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens the text channel of one site's control channel.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string siteId);
}
