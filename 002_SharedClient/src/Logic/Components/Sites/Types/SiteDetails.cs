using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site as a status report shows it.
/// </summary>
public class SiteDetails
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("gateway")]
    public string Gateway { get; set; } = "";

    [JsonPropertyName("entitlements")]
    public List<string>? Entitlements { get; set; }
}
