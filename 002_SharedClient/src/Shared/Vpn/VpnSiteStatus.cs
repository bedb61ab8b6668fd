namespace Shared.Vpn;

/// <summary>
/// State of a site's tunnel: Down, Connected (the tunnel is open) or Up (the gateway said it is
/// ready).
/// </summary>
public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
