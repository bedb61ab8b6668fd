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
    /// The SiteStatus.Status text of each VpnSiteStatus.
    /// </summary>
    public const string StatusDisconnected = "disconnected";
    public const string StatusConnected = "connected";
    public const string StatusUp = "up";

    /// <summary>
    /// The deployment that sets up the configuration's sites in the proxy device.
    /// </summary>
    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// The status of one site, keyed by the site's name, with the gateway it is connected to.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId,
        string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode)
    {
        var siteStatus = new SiteStatus
        {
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
