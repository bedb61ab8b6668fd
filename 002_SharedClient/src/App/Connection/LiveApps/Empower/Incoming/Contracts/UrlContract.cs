using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A controller URL given by the user or by a link.
/// </summary>
public class UrlContract
{
    /// <summary>
    /// The URL as given.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>
    /// True to log in once the profile is made; false if missing.
    /// </summary>
    [JsonPropertyName("autoLogin")]
    public bool AutoLogin { get; set; }
}
