using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Makes the server a service offers its clients on.
/// </summary>
public interface IServiceServerCommunicationFactory
{
    ICommunicationServer Create(string? workingDirectory = null, bool start = true);
}
