namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// A site's control channel failed.
/// </summary>
public delegate void ControlChannelErrorReceivedDelegate(string siteId);
