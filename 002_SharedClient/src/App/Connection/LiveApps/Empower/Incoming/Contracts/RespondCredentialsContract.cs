using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A password given for the user action with the given id.
/// </summary>
public class RespondCredentialsContract
{
    /// <summary>
    /// Id of the user action.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The password; never logged.
    /// </summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }
}
