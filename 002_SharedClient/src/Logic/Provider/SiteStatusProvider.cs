/*
 * Holds the site configuration and the latest site statuses of a session. Setting the
 * configuration raises OnSiteConfigUpdated. Setting the statuses compares them with the previous
 * ones before raising OnSitesUpdated. Gateways reported lost are queued under a lock until
 * PopDisconnectedSites hands the whole queue over and starts a new one.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Shares the site configuration and the driver's site statuses of a session. Lost sites are
/// collected until the VPN driver logic pops them.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider
{
    /// <summary>
    /// Guards only _disconnectedGateways, which is the one list that both AddDisconnectedGateway
    /// and PopDisconnectedSites touch.
    /// </summary>
    private readonly object _disconnectedLock = new();
    private List<DisconnectedGateway> _disconnectedGateways = [];
    private SiteConfig? _siteConfig;
    private Components.Sites.Types.Sites? _sites;

    public event Action<string>? OnVpndDisconnected;
    public event Action<SiteConfig?>? OnSiteConfigUpdated;
    public event Action<Components.Sites.Types.Sites?>? OnSitesUpdated;

    public bool Suspended { get; set; }

    public SiteConfig? SiteConfig
    {
        get => _siteConfig;
        set
        {
            _siteConfig = value;
            OnSiteConfigUpdated?.Invoke(value);
        }
    }

    /// <summary>
    /// Setting new statuses raises OnVpndDisconnected for each site that was connected before and
    /// is not any more.
    /// </summary>
    public Components.Sites.Types.Sites? Sites
    {
        get => _sites;
        set
        {
            // The old statuses are kept before the assignment, so the loop below compares old
            // against new.
            var previous = _sites;
            _sites = value;

            if (previous != null)
            {
                foreach (var (siteName, status) in previous.Statuses)
                {
                    if (status.SiteState != SiteState.Connected)
                    {
                        continue;
                    }

                    // A site counts as lost when the new statuses are null, lack its name, or hold
                    // another state. For example, if A was Connected and the new statuses have no
                    // A, OnVpndDisconnected("A") is raised.
                    if (value == null || !value.Statuses.TryGetValue(siteName, out var newStatus) ||
                        newStatus.SiteState != SiteState.Connected)
                    {
                        OnVpndDisconnected?.Invoke(siteName);
                    }
                }
            }

            OnSitesUpdated?.Invoke(value);
        }
    }

    /// <summary>
    /// A suspended session keeps nothing deployed.
    /// </summary>
    public bool ArePrerequisitesFulfilled() => SiteConfig != null && !Suspended;

    public void AddDisconnectedGateway(DisconnectedGateway disconnectedGateway)
    {
        lock (_disconnectedLock)
        {
            _disconnectedGateways.Add(disconnectedGateway);
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_disconnectedLock)
        {
            var disconnectedGateways = _disconnectedGateways;
            // The list is swapped for a new one rather than cleared, so the returned list belongs
            // to the caller and later adds go to the new list.
            _disconnectedGateways = [];
            return disconnectedGateways;
        }
    }

    public void SetAllSitesDisconnected()
    {
        if (_sites == null)
        {
            return;
        }

        // Keeps every site name but gives each a new SiteStatus. Going through the Sites setter
        // runs the same comparison and events.
        var statuses = _sites.Statuses.ToDictionary(status => status.Key, _ => new SiteStatus());
        Sites = new Components.Sites.Types.Sites(statuses);
    }
}
