using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The apps of a site by name, as app-update delivers them.
/// </summary>
public class AppsContract
{
    [JsonPropertyName("apps")]
    public Dictionary<string, AppContract> Apps { get; set; } = [];
}
