namespace Shared.Client.DeviceClaims.Types;

/// <summary>
/// What the controller is told about the device the client runs on.
/// </summary>
public class DeviceInfo
{
    public string DeviceId { get; set; }

    public string Os { get; set; }

    public string Locale { get; set; }

    /// <summary>
    /// The browser of a web interface, as the interface described it; null for other clients.
    /// </summary>
    public object Browser { get; set; }
}
