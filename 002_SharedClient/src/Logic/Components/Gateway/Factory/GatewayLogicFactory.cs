/*
 * Builds GatewayLogic instances for a named gateway of a site, using the entitlement tokens in the
 * current authorization data. CreateGatewayLogic returns null unless both the site and the gateway
 * appear in those tokens. Otherwise it assembles a control channel factory and two back-off timers
 * and passes them, with the shared token provider and device token consumer, to a new
 * GatewayLogic.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler;

    public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer, LogPackageHandler logPackageHandler)
    {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider = tokenProvider;
        _deviceTokenConsumer = deviceTokenConsumer;
        _siteStatusProvider = siteStatusProvider;
        _remedyConsumer = remedyConsumer;
        _logPackageHandler = logPackageHandler;
    }

    /// <summary>
    /// The site lookup matches SiteInfo.Name against siteId and takes the first matching token.
    /// Null authorization data, no matching token or no gateway named gatewayName all yield null.
    /// </summary>
    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        EntitlementToken? entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        if (entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName) == null)
        {
            return null;
        }

        // The ApiVersion from the site's token goes into the control channel factory, so the
        // channel is built for the version that site declares.
        ControlChannelFactory connectedInternetFacingControlChannelFactory = new(entitlementToken.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);
        // Two separate increasing timers, created inactive: one for session requests (1 to 30) and
        // one for data tunnel reconnects (3 to 10). Each GatewayLogic gets its own pair.
        RetryTimerIncreasing sessionRequestBackOffRetryTimer = new(1, 30, RetryTimer.Behavior.Inactive);
        RetryTimerIncreasing dataTunnelReconnectBackOffRetryTimer = new(3, 10, RetryTimer.Behavior.Inactive);
        Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

        return new GatewayLogic(siteId, gatewayName, debugName, connectedInternetFacingControlChannelFactory, _tokenProvider, _deviceTokenConsumer, sessionRequestBackOffRetryTimer, dataTunnelReconnectBackOffRetryTimer);
    }

    /// <summary>
    /// Returns 0 when there is no authorization data or no token for the site.
    /// </summary>
    public int GetNumberOfGateways(string siteId)
    {
        EntitlementToken? entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        return entitlementToken?.SiteInfo.Gateways.Count ?? 0;
    }
}
