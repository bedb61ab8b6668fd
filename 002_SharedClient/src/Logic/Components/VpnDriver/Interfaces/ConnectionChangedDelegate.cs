namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The driver got connected or disconnected.
/// </summary>
public delegate void ConnectionChangedDelegate(bool connected);
