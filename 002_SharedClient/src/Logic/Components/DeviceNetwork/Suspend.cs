/*
 * Parameterless callback signature used for the suspend notification.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Suspend();
