using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// What an entitlement token assigns to this client on its site.
/// </summary>
public class TokenInfo
{
    [JsonPropertyName("tokenId")]
    public string? TokenId { get; set; }

    [JsonPropertyName("allocatedIpv4")]
    public string? AllocatedIpv4 { get; set; }

    [JsonPropertyName("allocatedIpv6")]
    public string? AllocatedIpv6 { get; set; }
}
