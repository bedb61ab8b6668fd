namespace Shared.Proxy;

/// <summary>
/// A site's gateway sent a control-channel message (a JSON-RPC message).
/// </summary>
public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);
