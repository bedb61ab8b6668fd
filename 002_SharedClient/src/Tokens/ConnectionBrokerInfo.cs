using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// A connection broker of a site as the entitlement token lists it.
/// </summary>
public class ConnectionBrokerInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";
}
