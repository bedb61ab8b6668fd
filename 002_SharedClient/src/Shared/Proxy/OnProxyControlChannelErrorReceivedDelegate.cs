namespace Shared.Proxy;

/// <summary>
/// A site's control channel could not carry a message.
/// </summary>
public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
