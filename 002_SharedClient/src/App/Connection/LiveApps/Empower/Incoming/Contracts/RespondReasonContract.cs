using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// An answer with a reason to the user action with the given id.
/// </summary>
public class RespondReasonContract
{
    /// <summary>
    /// Id of the user action.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The reason the user gave.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
