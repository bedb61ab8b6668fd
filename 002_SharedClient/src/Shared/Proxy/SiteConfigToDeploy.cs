using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Converts between the client logic's site configuration and status and the proxy device's
/// deployment and site states.
/// </summary>
public static class SiteConfigToDeploy
{
    /// <summary>
    /// The SiteStatus.Status text of each VpnSiteStatus: a site is connected once its gateway is
    /// ready (Up), and connecting while only its tunnel is open.
    /// </summary>
    public const string StatusDisconnected = "disconnected";
    public const string StatusConnected = "connecting";
    public const string StatusUp = "connected";

    /// <summary>
    /// The gateway port when a gateway's host names none ("host" or "host:port").
    /// </summary>
    public const int DefaultGatewayPort = 443;

    /// <summary>
    /// The deployment that sets up the configuration's sites in the proxy device.
    /// </summary>
    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
    {
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(site => new VpnSite
            {
                Name = site.Name,
                Ip4 = string.IsNullOrEmpty(site.AllocatedIpv4) ? null : site.AllocatedIpv4,
                Ip6 = string.IsNullOrEmpty(site.AllocatedIpv6) ? null : site.AllocatedIpv6,
                Routes = site.Routes,
                ExcludedRoutes = site.ExcludedRoutes,
                Gateways = site.Gateways.Select(ToVpnGateway).ToList(),
                SpaConfigWithMode = site.SpaConfigWithMode,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                ConnectionBrokers = site.ConnectionBrokers.Count == 0
                    ? null
                    : string.Join(",", site.ConnectionBrokers.Select(broker => broker.Host))
            }).ToList()
        };
    }

    private static VpnGateway ToVpnGateway(Gateway gateway)
    {
        var host = gateway.Host;
        var port = DefaultGatewayPort;
        // A port follows the last ':' of a name or of a bracketed IPv6 address ("[::1]:8443").
        var colon = host.LastIndexOf(':');
        if (colon > 0 && (host.IndexOf(':') == colon || host[colon - 1] == ']') &&
            int.TryParse(host[(colon + 1)..], out var given))
        {
            port = given;
            host = host[..colon];
        }

        return new VpnGateway
        {
            Id = gateway.Name,
            Hostname = host.Trim('[', ']'),
            Port = port,
            Protocol = gateway.Protocol,
            Weight = gateway.Weight
        };
    }

    /// <summary>
    /// The status of one site, keyed by the site's name, with the gateway it is connected to.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId,
        string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode)
    {
        var siteStatus = new SiteStatus
        {
            Gateway = gatewayId,
            Host = gatewayHost,
            Ip = gatewayIp,
            NatMode = natMode,
            Status = status switch
            {
                VpnSiteStatus.Up => StatusUp,
                VpnSiteStatus.Connected => StatusConnected,
                _ => StatusDisconnected
            },
            VpnErrorCode = vpnErrorCode
        };
        return new Dictionary<string, SiteStatus> { [site] = siteStatus };
    }
}
