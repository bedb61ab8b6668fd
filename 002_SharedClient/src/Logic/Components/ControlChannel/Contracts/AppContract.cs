using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One app of a site as the gateway describes it.
/// </summary>
public class AppContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    [JsonPropertyName("healthy")]
    public bool? Healthy { get; set; }

    /// <summary>
    /// Fields this client does not read, kept so the app can be passed on unchanged.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; set; }
}
