using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Parameters of token-renewal-notification: the token and the seconds it has left.
/// </summary>
public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}
