/*
 * Reads a device id from a fixed HKLM key in the default registry view. The value is returned only
 * if it parses as a GUID, reformatted by Guid.ToString into lowercase hyphenated form.
 */
using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

/// <summary>
///     Retriever that performs search for device id in HKLM.
/// </summary>
public class RegistryDeviceIdRetriever : IDeviceIdRetriever
{
    private const string DeviceIdRegistryKey = "deviceId";

    public Option<string> RetrieveDeviceId()
    {
        string? deviceId = null;
        var reg = new RegistryManager(RegistryHive.LocalMachine, RegistryView.Default, "Software\\\\EvsaTix\\\\Full");
        string? value = reg.ReadString(DeviceIdRegistryKey);
        if (string.IsNullOrEmpty(value)) return Option.None<string>();

        // Text that is not a GUID leaves deviceId null, so None is returned.
        if (Guid.TryParse(value, out Guid result)) deviceId = result.ToString();

        return !string.IsNullOrEmpty(deviceId) ? Option.Some(deviceId) : Option.None<string>();
    }
}
