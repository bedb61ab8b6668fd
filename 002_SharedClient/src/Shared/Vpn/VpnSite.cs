using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// One site of a deployment: the client's addresses in it, its routes and the gateways that serve
/// it.
/// </summary>
public class VpnSite
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("Ip4")]
    public string? Ip4 { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("Ip6")]
    public string? Ip6 { get; set; }

    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; } = new();

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; } = new();

    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; } = new();

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode? SpaConfigWithMode { get; set; }

    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    /// <summary>
    /// The site's connection brokers as one text, handed to the tunnel as it is.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("ConnectionBrokers")]
    public string? ConnectionBrokers { get; set; }
}
