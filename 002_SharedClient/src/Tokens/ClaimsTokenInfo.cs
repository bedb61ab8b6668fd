/*
 * Holds the readable fields of a claims token under their JSON names; when a field is absent from
 * the JSON, the id stays empty and the rest stay null.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The readable part of a claims token.
/// </summary>
public class ClaimsTokenInfo
{
    [JsonPropertyName("tokenId")]
    public string TokenId { get; set; } = "";

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("distinguishedName")]
    public string? DistinguishedName { get; set; }

    [JsonPropertyName("expires")]
    public DateTimeOffset? Expires { get; set; }

    /// <summary>
    /// Null fields print as empty quotes.
    /// </summary>
    public override string ToString() => $"Id '{TokenId}', Username '{Username}', DN '{DistinguishedName}', Expires '{Expires}'";
}
