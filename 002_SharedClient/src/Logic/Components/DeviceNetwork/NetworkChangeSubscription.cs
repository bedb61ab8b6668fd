/*
 * Wraps the static NetworkChange.NetworkAddressChanged event so that a given callback runs on each
 * OS address change and is unhooked again on Dispose.
 */
using Shared.Debug;
using Shared.Extensions;
using System.Net.NetworkInformation;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    /// <summary>
    /// Kept in a field so Dispose removes the same delegate instance that was added.
    /// </summary>
    private readonly NetworkAddressChangedEventHandler? _handler;
    /// <summary>
    /// Set only when adding the handler succeeded; otherwise Dispose returns without touching the
    /// event.
    /// </summary>
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action? onChangeReset)
    {
        // A null callback is allowed; the handler then does nothing.
        _handler = (_, _) => { onChangeReset?.Invoke(); };

        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch(NetworkInformationException exception)
        {
            Log.Warn($"Failed to add network address change listener: {exception.GetMessage()}");
        }
    }

    public void Dispose()
    {
        if(!_subscribed)
        {
            return;
        }

        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException exception)
        {
            Log.Warn($"Failed to remove network address change listener: {exception.GetMessage()}");
        }
    }
}
