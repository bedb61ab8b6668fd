using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// An app shortcut the user started.
/// </summary>
public class AppTriggeredContract
{
    /// <summary>
    /// Id of the app.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
