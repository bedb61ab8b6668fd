using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy;

/// <summary>
/// The proxy device's sites changed status; ip4 and ip6 are the client's addresses.
/// </summary>
public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string? ip4, string? ip6);
