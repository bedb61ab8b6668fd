using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Warns that the user's password expires soon.
/// </summary>
public class PasswordWarningContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("expires")]
    public DateTimeOffset? Expires { get; set; }
}
