namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The driver reported for how long the network has been idle.
/// </summary>
public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
