using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// Grants access to one site; the token text is presented to the site's gateways.
/// </summary>
public class EntitlementToken
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("siteInfo")]
    public SiteInfo SiteInfo { get; set; } = new();

    [JsonPropertyName("tokenInfo")]
    public TokenInfo TokenInfo { get; set; } = new();

    public override string ToString() => $"[EntitlementToken: Site '{SiteInfo.Name}', Id '{TokenInfo.TokenId}']";
}
