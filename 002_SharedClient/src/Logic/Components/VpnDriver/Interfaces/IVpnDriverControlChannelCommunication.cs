/*
 * Contract for exchanging control-channel messages with sites through the VPN driver: messages go
 * out by one send call, and received messages, errors and connection changes come back as events.
 */
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The sites' control channels carried through the driver.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;

    event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    event ConnectionChangedDelegate? OnConnectionChanged;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
