using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// A gateway of a site. Besides its configuration it keeps what the client learns while using
/// it (application health, when it last failed), which is not part of the configuration.
/// </summary>
public class VpnGateway
{
    [JsonPropertyName("Id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("Hostname")]
    public string Hostname { get; set; } = "";

    [JsonPropertyName("Port")]
    public int Port { get; set; }

    /// <summary>
    /// "tls", "dtls" or "quic".
    /// </summary>
    [JsonPropertyName("Protocol")]
    public string Protocol { get; set; } = "";

    [JsonPropertyName("Weight")]
    public int Weight { get; set; }

    [JsonIgnore]
    public uint AppsTotal { get; set; }

    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }

    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; }

    /// <summary>
    /// When a connection to it last failed; MinValue when it never did.
    /// </summary>
    [JsonIgnore]
    public DateTime DeadAt { get; set; }
}
