/*
 * Carries the message text and action identifier of a display-message call. Both stay empty
 * strings when the JSON leaves them out.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Parameters of display-message.
/// </summary>
public class DisplayMessageContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";
}
