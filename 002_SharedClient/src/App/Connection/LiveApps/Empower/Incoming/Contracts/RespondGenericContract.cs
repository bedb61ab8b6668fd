using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// An answer to the user action with the given id.
/// </summary>
public class RespondGenericContract
{
    /// <summary>
    /// Id of the user action.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
