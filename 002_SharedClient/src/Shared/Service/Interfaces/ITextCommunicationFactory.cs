using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Opens a new text channel to a service each time it is asked.
/// </summary>
public interface ITextCommunicationFactory
{
    ITextMessageCommunication Create();
}
