/*
 * Describes, as JSON, the site an entitlement token opens and how to reach it. Fields absent from
 * the JSON keep their defaults: empty strings and lists, zero, false, or null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The site an entitlement token grants access to.
/// </summary>
public class SiteInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("apiVersion")]
    public int ApiVersion { get; set; }

    [JsonPropertyName("gateways")]
    public List<GatewayInfo> Gateways { get; set; } = [];

    [JsonPropertyName("connectionBrokers")]
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = [];

    /// <summary>
    /// Unlike the other lists, this is null when the JSON leaves it out, so readers must check.
    /// </summary>
    [JsonPropertyName("routes")]
    public List<string>? Routes { get; set; }

    [JsonPropertyName("excludedRoutes")]
    public List<string>? ExcludedRoutes { get; set; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("spaKey")]
    public string? SpaKey { get; set; }

    [JsonPropertyName("spaKeyName")]
    public string? SpaKeyName { get; set; }
}
