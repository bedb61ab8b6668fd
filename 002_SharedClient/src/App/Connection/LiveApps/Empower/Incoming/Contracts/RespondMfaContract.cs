using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A second-factor code or PIN given for the user action with the given id.
/// </summary>
public class RespondMfaContract
{
    /// <summary>
    /// Id of the user action.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The code or PIN; never logged.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }
}
