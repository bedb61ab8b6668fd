using Shared.Debug;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation;

/// <summary>
/// What the client needs from the machine before it starts; each check returns 0 when met, or
/// the program's exit code otherwise.
/// </summary>
public static class WindowsRequirementsCheck
{
    public const int NoDeviceId = 2;

    /// <summary>
    /// The client cannot sign in without a device id.
    /// </summary>
    public static int DeviceId(IDeviceIdRetriever deviceIdRetriever)
    {
        if (deviceIdRetriever.RetrieveDeviceId().HasValue)
        {
            return 0;
        }

        Log.Error("No device id could be found for this machine.");
        return NoDeviceId;
    }
}
