namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The connection to the driver opened or closed.
/// </summary>
public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);
