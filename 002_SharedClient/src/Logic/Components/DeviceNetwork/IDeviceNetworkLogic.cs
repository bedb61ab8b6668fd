/*
 * Contract for the device network component; the default method bodies do nothing, so an
 * implementation only has to supply the three events and Dispose.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void IpAddressChange();

public interface IDeviceNetworkLogic : IDisposable
{
    event Func<Task>? OnSuspendAsync;
    event Resume? OnResume;
    event IpAddressChange? OnIpAddressChange;

    void Initialize()
    {
    }

    Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }

    void ResetTimeout(int? addSeconds = null)
    {
    }
}
