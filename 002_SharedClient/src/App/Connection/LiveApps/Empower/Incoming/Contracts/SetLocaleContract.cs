using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The locale the UI shows.
/// </summary>
public class SetLocaleContract
{
    /// <summary>
    /// Locale name such as "en-US".
    /// </summary>
    [JsonPropertyName("locale")]
    public string? Locale { get; set; }
}
