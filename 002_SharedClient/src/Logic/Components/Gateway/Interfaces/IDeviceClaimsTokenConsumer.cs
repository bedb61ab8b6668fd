namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Receives the device claims token that goes with the gateway sessions.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
}
