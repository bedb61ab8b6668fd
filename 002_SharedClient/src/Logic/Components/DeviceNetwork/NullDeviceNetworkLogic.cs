/*
 * Do-nothing implementation: its events are never raised and the interface's default methods are
 * used.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;
    public void Dispose()
    {
    }
}
