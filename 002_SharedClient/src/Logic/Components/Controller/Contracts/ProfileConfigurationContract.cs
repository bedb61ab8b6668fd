using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One administrator-configured profile: a name and the profile URL it is created from.
/// </summary>
public class ProfileConfigurationContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("group")]
    public string? Group { get; set; }

    [JsonPropertyName("weight")]
    public int? Weight { get; set; }

    public override string ToString() => $"[Profile: Name '{Name}', Url '{Url}']";
}
