using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.DeviceClaims.Types;
using Shared.Debug;
using Shared.Utility.Version;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation;

/// <summary>
/// What the client tells the controller about this machine: its device id, version, network
/// adapters and DNS suffixes, and how the client is installed.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    /// <summary>
    /// The client's own virtual adapters, which say nothing about the network the machine is in.
    /// </summary>
    private const string OwnAdapterName = "evsatix";

    private readonly IDeviceIdRetriever _deviceIdRetriever;
    private readonly PlapImpersonator? _plapImpersonator;

    public SystemInformationProvider(IDeviceIdRetriever deviceIdRetriever, PlapImpersonator? plapImpersonator = null)
    {
        _deviceIdRetriever = deviceIdRetriever;
        _plapImpersonator = plapImpersonator;
    }

    /// <summary>
    /// The device id, or null when none can be found.
    /// </summary>
    public string? DeviceId => _deviceIdRetriever.RetrieveDeviceId().Match(id => id, () => (string?)null);

    /// <summary>
    /// This machine's device id, operating system and UI language.
    /// </summary>
    public DeviceInfo DeviceInfo => new()
    {
        DeviceId = DeviceId!,
        Os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
        Locale = System.Globalization.CultureInfo.CurrentUICulture.Name
    };

    /// <summary>
    /// Installed to run as an always-on service.
    /// </summary>
    public bool IsAlwaysOn()
    {
        return RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationAlwaysOn, RegistryView.Default) == 1;
    }

    /// <summary>
    /// Installed for several users signed in at once.
    /// </summary>
    public bool IsMultiUser()
    {
        return RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationMultiUser, RegistryView.Default) == 1;
    }

    public string GetClientVersion()
    {
        return ApplicationVersion.Current().Version;
    }

    /// <summary>
    /// The machine's adapters, without loopback and the client's own.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                              !adapter.Description.Contains(OwnAdapterName, System.StringComparison.OrdinalIgnoreCase) &&
                              !adapter.Name.Contains(OwnAdapterName, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The DNS suffixes of those adapters, each once.
    /// </summary>
    public List<string> GetFilteredDnsSuffixes()
    {
        return GetFilteredNetworkInterfaces()
            .Select(adapter => adapter.GetIPProperties().DnsSuffix)
            .Where(suffix => !string.IsNullOrEmpty(suffix))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The desktop client reads its system information from this machine; what a browser-based
    /// UI reports of its own is only logged.
    /// </summary>
    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        Log.Debug($"The UI reports locale '{locale}', OS '{os}' and device id '{deviceId}'.");
    }
}
