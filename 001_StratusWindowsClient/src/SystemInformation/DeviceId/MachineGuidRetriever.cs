using Microsoft.Win32;
using Optional;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

/// <summary>
///     <para>
///         Implementation of <see cref="IDeviceIdRetriever" /> as similar to the UDID supported by Apple product line.
///     </para>
///     <para>
///         Retrieves an identifier based on the MachineGuid string from the 64-bit registry view.
///     </para>
/// </summary>
public class MachineGuidRetriever : IDeviceIdRetriever
{
    private string? _deviceId;

    /// <summary>
    /// The first non-empty registry read is cached for the life of the instance; an empty or
    /// missing value is retried on every call and yields None.
    /// </summary>
    public Option<string> RetrieveDeviceId()
    {
        if (string.IsNullOrEmpty(_deviceId)) _deviceId = RegistryManager.ReadRegValue(RegistryQueries.RegistryMachineGuid, RegistryView.Registry64);

        return !string.IsNullOrEmpty(_deviceId) ? Option.Some(_deviceId) : Option.None<string>();
    }
}
