using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// A gateway of a site as the entitlement token lists it.
/// </summary>
public class GatewayInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("vpnProtocol")]
    [JsonConverter(typeof(JsonStringEnumConverter<ConnectionHandshake>))]
    public ConnectionHandshake VpnProtocol { get; set; }

    [JsonPropertyName("weight")]
    public int Weight { get; set; }

    public override string ToString() => $"[Gateway: Name '{Name}', Host '{Host}', Protocol {VpnProtocol}, Weight {Weight}]";
}
