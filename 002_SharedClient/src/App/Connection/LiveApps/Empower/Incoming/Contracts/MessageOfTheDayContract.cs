using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Acknowledges the message of the day.
/// </summary>
public class MessageOfTheDayContract
{
    /// <summary>
    /// Id of the message.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
