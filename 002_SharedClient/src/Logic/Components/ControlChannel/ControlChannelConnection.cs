using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// One open control channel of a gateway: the JSON-RPC connection over the site's text channel,
    /// the receiver of the gateway's calls, the client's half, the request handler collecting the
    /// session answer and the status provider watching the site.
    /// </summary>
    public class ControlChannelConnection : IDisposable
    {
        private readonly JsonRpc _jsonRpc;
        private readonly ControlChannelStatusProvider _statusProvider;

        public ControlChannelConnection(JsonRpc jsonRpc,
            ControlChannelReceiver receiver, ControlChannelGatewayClient gateway,
            ControlChannelRequestHandler requestHandler, ControlChannelStatusProvider statusProvider)
        {
            _jsonRpc = jsonRpc;
            Receiver = receiver;
            Gateway = gateway;
            RequestHandler = requestHandler;
            _statusProvider = statusProvider;
            _jsonRpc.Disconnected += (_, _) => Closed = true;
        }

        public ControlChannelReceiver Receiver { get; }

        public ControlChannelGatewayClient Gateway { get; }

        public ControlChannelRequestHandler RequestHandler { get; }

        /// <summary>
        /// True once the channel was lost (the driver or the site's gateway went away).
        /// </summary>
        public bool Closed { get; private set; }

        public void Dispose()
        {
            _statusProvider.Dispose();
            // Closes the text channel as well.
            _jsonRpc.Dispose();
        }
    }
}
