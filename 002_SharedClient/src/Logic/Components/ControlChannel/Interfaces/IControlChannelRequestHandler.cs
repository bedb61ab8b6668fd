using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Hands the result of an asynchronous control channel request to a later poller.
    /// </summary>
    public interface IControlChannelRequestHandler
    {
        Action<AsyncRequestResult<bool>, string> CreateRequest();

        bool GetResult();

        bool ResultCollected();
    }
}
