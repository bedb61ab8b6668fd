using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Parameters of gateway-config-relay: the gateways that now serve the site.
/// </summary>
public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<GatewayUpdateContract> Gateways { get; set; } = [];
}
