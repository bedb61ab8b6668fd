using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

/// <summary>
///     <para>
///         Implementation of <see cref="IDeviceIdRetriever" />.
///     </para>
///     <para>
///         Retrieves the WMI property "UUID" from the class "Win32_ComputerSystemProduct".
///     </para>
/// </summary>
public class WmicDeviceIdRetriever : IDeviceIdRetriever
{
    private string? _deviceId;

    /// <summary>
    /// The trimmed WMI value is cached once non-empty; the all-F UUID is rejected as a placeholder,
    /// so callers fall back to the next source.
    /// </summary>
    public Option<string> RetrieveDeviceId()
    {
        if (string.IsNullOrEmpty(_deviceId)) _deviceId = WMIHandler.GetWMIInfo("Win32_ComputerSystemProduct", "uuid")?.Trim();

        return !string.IsNullOrEmpty(_deviceId) && _deviceId != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"
            ? Option.Some(_deviceId)
            : Option.None<string>();
    }
}
