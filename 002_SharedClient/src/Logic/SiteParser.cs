/*
 * Builds a Site from an entitlement token's site and token info together with an SPA
 * configuration. Route lists default to empty, and gateway and connection broker entries are
 * converted one by one into their client types.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic;

public static class SiteParser
{
    /// <summary>
    /// Parse site name, routes and  etc.
    /// </summary>
    public static Site CreateSite(
        EntitlementToken entitlementToken,
        SpaConfigWithMode spaConfigWithMode)
    {
        var siteName = entitlementToken.SiteInfo.Name;
        // Missing route or excluded-route lists become empty collections, so Site never receives
        // null for them.
        var routes = entitlementToken.SiteInfo.Routes ?? [];
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? [];
        var allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
        var allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
        // Gateway and connection broker lists are read without a null fallback, unlike the routes.
        // Each gateway's protocol is passed as the lowercased text of its VpnProtocol value.
        var gateways = entitlementToken.SiteInfo.Gateways
            .Select(gatewayInfo => new Gateway(
                gatewayInfo.Name,
                gatewayInfo.Host,
                gatewayInfo.VpnProtocol.ToString().ToLower(),
                gatewayInfo.Weight))
            .ToList();
        var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers
            .Select(broker => new ConnectionBroker(broker.Name,broker.Host)).ToList();

        return new Site(
            siteName,
            allocatedIpv4,
            allocatedIpv6,
            gateways,
            connectionBrokers,
            entitlementToken.SiteInfo.EntitlementBasedRouting,
            routes,
            excludedRoutes,
            spaConfigWithMode);
    }
}
