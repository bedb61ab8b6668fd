/*
 * Builds one gateway's control channel for a site. The constructor only stores settings and shared
 * services. Each Create call opens a separate text communication for the site and wraps it in a
 * JSON-RPC endpoint whose incoming service delegates to a new receiver. It bundles that endpoint
 * and receiver with an outgoing gateway client, a request handler and a status provider bound to
 * the given gateway logic. Listening starts last, after the connection object exists.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Builds the control channel of one gateway: the JSON-RPC connection over the site's text
/// channel, with its receiver, request handler and status provider.
/// </summary>
public class ControlChannelFactory
{
    private readonly int _apiVersion;
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ITextMessageCommunicationFactory _communicationFactory;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;

    public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
        ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer,
        ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource,
        LogPackageHandler logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _communicationFactory = communicationFactory;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// Opens the site's control channel for the gateway logic and starts listening to the gateway.
    /// </summary>
    public ControlChannelConnection Create(IGatewayLogic gatewayLogic)
    {
        // Each call gets its own communication object from the factory, so calling Create twice
        // builds two separate connections.
        ITextMessageCommunication communication = _communicationFactory.Create(_siteId);
        var receiver = new ControlChannelReceiver(_siteId, _debugName, _remedyConsumer, _tokenProvider, _clientAppSource, _logPackageHandler);
        // This one jsonRpc instance serves incoming calls through the receiver and outgoing calls
        // through the gateway client created below.
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(communication, _debugName, new ControlChannelClientRpcService(receiver));
        var connection = new ControlChannelConnection(jsonRpc, receiver,
            new ControlChannelGatewayClient(jsonRpc, _debugName), new ControlChannelRequestHandler(_debugName),
            new ControlChannelStatusProvider(_siteId, _debugName, gatewayLogic, _siteStatusProvider));
        // Started only after the connection is assembled, so the receiver and every other part
        // exist before the first message is read.
        jsonRpc.StartListening();
        return connection;
    }
}
