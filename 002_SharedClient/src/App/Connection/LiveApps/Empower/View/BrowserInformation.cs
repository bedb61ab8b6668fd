using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The browser a web UI runs in, as the UI reports it with its system information.
/// </summary>
public class BrowserInformation
{
    /// <summary>
    /// Name of the browser.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Version of the browser.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    public override string ToString()
    {
        return $"{Name} {Version}".Trim();
    }
}
