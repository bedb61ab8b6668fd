using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The signed token the controller issues after authentication, and what can be read from it.
/// </summary>
public class ClaimsToken
{
    /// <summary>
    /// The token as sent back to the controller and gateways.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("info")]
    public ClaimsTokenInfo Info { get; set; } = new();

    public override string ToString() => $"[ClaimsToken: {Info}]";
}
