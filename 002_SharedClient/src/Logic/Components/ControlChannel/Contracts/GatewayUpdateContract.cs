/*
 * Describes one gateway of a gateway-config-relay by name, hostname and weight. The strings stay
 * empty and Weight stays zero when the JSON omits them.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A gateway in a gateway-config-relay.
/// </summary>
public class GatewayUpdateContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = "";

    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}
