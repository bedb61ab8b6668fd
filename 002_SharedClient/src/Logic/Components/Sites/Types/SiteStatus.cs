using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The status of one site as the driver reports it: the gateway in use and the state by name.
/// </summary>
public class SiteStatus
{
    [JsonPropertyName("gateway")]
    public string? Gateway { get; set; }

    [JsonPropertyName("host")]
    public string? Host { get; set; }

    [JsonPropertyName("ip")]
    public string? Ip { get; set; }

    [JsonPropertyName("natMode")]
    public string? NatMode { get; set; }

    /// <summary>
    /// "connected", "connecting" or "disconnected"; anything else counts as disconnected.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "disconnected";

    [JsonPropertyName("errorCode")]
    public VpnErrorCode VpnErrorCode { get; set; }

    [JsonIgnore]
    public SiteState SiteState => Status switch
    {
        "connected" => SiteState.Connected,
        "connecting" => SiteState.Connecting,
        _ => SiteState.Disconnected
    };

    public override string ToString() => $"[SiteStatus: Status '{Status}', Gateway '{Gateway}', Host '{Host}', Ip '{Ip}', Error {VpnErrorCode}]";
}
