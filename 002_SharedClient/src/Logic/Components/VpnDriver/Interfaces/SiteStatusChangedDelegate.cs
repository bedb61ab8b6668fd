namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The driver reported the status of its sites and the client's addresses.
/// </summary>
public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string? ip4, string? ip6);
