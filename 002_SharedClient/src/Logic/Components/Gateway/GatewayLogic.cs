using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Gateway;

/// <summary>
/// Keeps the control channel and the session with one gateway of a site, reconnecting with back-off.
/// </summary>
public class GatewayLogic : IGatewayLogic
{
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ControlChannelFactory _controlChannelFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    private readonly RetryTimerIncreasing _sessionRequestBackOffRetryTimer;
    private readonly RetryTimerIncreasing _dataTunnelReconnectBackOffRetryTimer;

    public GatewayLogic(string siteId, string gatewayName, string debugName, ControlChannelFactory controlChannelFactory,
        ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer,
        RetryTimerIncreasing sessionRequestBackOffRetryTimer, RetryTimerIncreasing dataTunnelReconnectBackOffRetryTimer)
    {
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _controlChannelFactory = controlChannelFactory;
        _tokenProvider = tokenProvider;
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
        _sessionRequestBackOffRetryTimer = sessionRequestBackOffRetryTimer;
        _dataTunnelReconnectBackOffRetryTimer = dataTunnelReconnectBackOffRetryTimer;
    }

    public void ForceReconnect()
    {
        throw new NotImplementedException("issue 8");
    }
}
