/*
 * Watches the device's network on a periodic tick: it tracks the set of usable adapter addresses
 * and raises OnIpAddressChange when that set changes, and it checks for a trusted DNS suffix to
 * suspend or resume the client. Initialize takes the first address snapshot and subscribes to OS
 * address-change notifications. Those notifications only reset the retry timer, and all
 * rescanning, comparing and event raising happens inside ProcessAsync once that timer has timed
 * out. The _suspended flag records whether this component itself caused a suspension, and Dispose
 * removes the OS subscription.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System.Net.Sockets;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;

    /// <summary>
    /// Paces the checks in ProcessAsync; its interval is NetworkCheckFrequency.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;

    /// <summary>
    /// True only while this component has suspended the client over a trusted DNS suffix; a
    /// suspension reported by the site status provider does not set it.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// Pairs of lowercased adapter description and address text from the last non-empty scan,
    /// compared as a set so the order of interfaces does not matter.
    /// </summary>
    private HashSet<(string, string)> _adapterIps = [];

    /// <summary>
    /// Static, so the last warned error text is shared by all instances; an identical repeat is
    /// logged at debug level instead of warning again.
    /// </summary>
    private static string _loggedErrorMessage = string.Empty;

    private const int NetworkCheckFrequency = 30;

    private NetworkChangeSubscription? _networkChangeSubscription;

    public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider, ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        _checkDeviceNetworkRetryTimer = new(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }

    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
        // The callback only resets the timer, so the rescan itself runs in the next ProcessAsync
        // rather than on the event thread.
        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    private HashSet<(string, string)> GetValidAdapterIps()
    {
        try
        {
            HashSet<(string adapter, string address)> adapterIps = [];
            foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in _systemInformationProvider.GetFilteredNetworkInterfaces())
            {
                Log.Debug($"Checking adapter {networkInterface.Name}.");
                // The description, not the Name, is stored, so two adapters with the same
                // description and address collapse into one set entry.
                string description = networkInterface.Description.ToLower();
                if (networkInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }

                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicastIpAddress in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {unicastIpAddress.Address} for adapter {networkInterface.Name}.");
                    byte[] byteArray = unicastIpAddress.Address.GetAddressBytes();
                    string address = unicastIpAddress.Address.ToString();

                    switch (unicastIpAddress.Address.AddressFamily)
                    {
                        case AddressFamily.InterNetwork when address.StartsWith("0.") || address.StartsWith("127.") || address.StartsWith("169.254.") || address == "255.255.255.255" || (byteArray[0] & 0xF0) == 0xE0:
                        case AddressFamily.InterNetworkV6 when byteArray.All(x => x == 0) || address == "::1" || (byteArray[0] == 0xFE && (byteArray[1] & 0xC0) == 0x80) || (byteArray[0] == 0x20 && byteArray[1] == 0x01 && byteArray[2] == 0 && byteArray[3] == 0): //'::', '::1', 'fe80::/10', '2001::/32'
                        case not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6):
                            continue;
                    }

                    adapterIps.Add((description, address));
                }
            }

            return adapterIps;
        }
        catch (Exception exception)
        {
            // Any failure discards the partial results and returns an empty set, which
            // ProcessAsync treats as no change.
            Log.Warn($"GetValidAdapterIps exception: {exception}");
        }

        return new HashSet<(string, string)>();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // When the site is suspended by something other than this component, neither the address
        // check nor the DNS check runs.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        HashSet<(string, string)> adapterIps = GetValidAdapterIps();
        // An empty scan is ignored, so losing all adapters or a scan exception keeps the previous
        // set and raises nothing. The set is replaced before the event fires, so handlers see the
        // new state.
        if (adapterIps.Count > 0 && !_adapterIps.SetEquals(adapterIps))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\nAfter: {string.Join(", ", adapterIps)}");
            _adapterIps = adapterIps;
            OnIpAddressChange?.Invoke();
        }

        // Restarted after the address check but before the DNS check, so a slow or failing suffix
        // lookup still waits a full interval before the next attempt.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

        string? trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
        // The logging flag passed to the suffix match is true only while not suspended.
        bool logWhatYouFind = !_suspended;
        if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
        {
            // Already suspended by this component, so OnSuspendAsync is not raised again on every
            // interval.
            if (_suspended)
            {
                return;
            }

            Log.Info("Running on a trusted network. Suspending.");
            // The flag is set only after the awaited suspend handlers complete.
            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
            _suspended = true;
        }
        else if (_suspended)
        {
            // The suffix is gone, or the check failed, while this component had suspended the
            // client: resume once and clear the flag.
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false; 
        }
    }

    /// <summary>
    /// Returns false on any exception, so a failed lookup counts as an untrusted network and can
    /// trigger a resume.
    /// </summary>
    private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return _systemInformationProvider.GetFilteredDnsSuffixes().ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception exception)
        {
            string errorMessage = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {exception.Message}";
            if (errorMessage != _loggedErrorMessage)
            {
                _loggedErrorMessage = errorMessage;
                Log.Warn(errorMessage);
            }
            else
            {
                Log.Debug(errorMessage);
            }

            return false;
        }
    }

    /// <summary>
    /// Runs from the OS address-change callback and adds a 3 timeout buffer after the reset. It
    /// only touches the timer and leaves the rescan to the next ProcessAsync.
    /// </summary>
    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.Reset();
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(3);
    }

    public void Dispose()
    {
        _networkChangeSubscription?.Dispose();
    }
}
