using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// An app shortcut the user cancelled.
/// </summary>
public class AppCancelledContract
{
    /// <summary>
    /// Id of the app; may be missing when only one app is started.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
