using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Builds the gateway logic of a site's gateway from the current entitlement tokens.
/// </summary>
public interface IGatewayLogicFactory
{
    IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);

    int GetNumberOfGateways(string siteId);
}
