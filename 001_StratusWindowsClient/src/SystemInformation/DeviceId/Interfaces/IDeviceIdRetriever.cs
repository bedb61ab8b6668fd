using Optional;

namespace Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

/// <summary>
/// One source of this device's id; None when the source has no usable id.
/// </summary>
public interface IDeviceIdRetriever
{
    Option<string> RetrieveDeviceId();
}
