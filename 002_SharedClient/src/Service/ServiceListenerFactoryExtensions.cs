using Shared.Client.Logic.Factory;

namespace Shared.Client.Service;

public static class ServiceListenerFactoryExtensions
{
    /// <summary>
    /// For debugging, an interface may connect over a local websocket instead of the pipe. Without
    /// the websocket flag the factory is returned as it is.
    /// </summary>
    public static IServiceListenerFactory WithDebugWebsocketOverride(this IServiceListenerFactory serviceListenerFactory,
        bool useWebsocket, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory)
    {
        if (!useWebsocket)
        {
            return serviceListenerFactory;
        }

        throw new NotSupportedException("The debug websocket listener is not available in this build; connect over the pipe.");
    }
}
