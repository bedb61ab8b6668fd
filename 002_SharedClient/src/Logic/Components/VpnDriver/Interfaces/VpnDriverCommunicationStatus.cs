namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// State of the connection to the driver.
/// </summary>
public enum VpnDriverCommunicationStatus
{
    Disconnected,
    Connected
}
