using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Shares the site configuration and the driver's site statuses of a session between the VPN
/// driver logic and the gateway logics.
/// </summary>
public interface ISiteStatusProvider
{
    /// <summary>
    /// Raised with the site whose VPN connection the driver lost.
    /// </summary>
    event Action<string> OnVpndDisconnected;

    event Action<SiteConfig?> OnSiteConfigUpdated;

    bool Suspended { get; }

    SiteConfig? SiteConfig { get; }

    Components.Sites.Types.Sites? Sites { get; set; }

    /// <summary>
    /// True when a site configuration to deploy exists and the session is not suspended.
    /// </summary>
    bool ArePrerequisitesFulfilled();

    /// <summary>
    /// Returns the gateways reported lost since the last call and forgets them.
    /// </summary>
    List<DisconnectedGateway> PopDisconnectedSites();

    void SetAllSitesDisconnected();
}
