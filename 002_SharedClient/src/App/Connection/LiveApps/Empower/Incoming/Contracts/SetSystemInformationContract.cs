using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.View;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// What the UI tells of the system it runs on.
/// </summary>
public class SetSystemInformationContract
{
    /// <summary>
    /// Locale name.
    /// </summary>
    [JsonPropertyName("locale")]
    public string? Locale { get; set; }

    /// <summary>
    /// Operating system.
    /// </summary>
    [JsonPropertyName("os")]
    public string? Os { get; set; }

    /// <summary>
    /// Id of the device.
    /// </summary>
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    /// <summary>
    /// The browser the UI runs in, for a web UI.
    /// </summary>
    [JsonPropertyName("browser")]
    public BrowserInformation? Browser { get; set; }

    /// <summary>
    /// Host the web UI was loaded from.
    /// </summary>
    [JsonPropertyName("host")]
    public string? Host { get; set; }
}
