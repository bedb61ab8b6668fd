namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// A site's gateway sent a control-channel message (a JSON-RPC message).
/// </summary>
public delegate void ControlChannelMessageReceivedDelegate(string siteId, object? message);
