using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// Single packet authorization for a site: the key's name and the key. Both stay null when the
/// site has no key.
/// </summary>
public class SpaConfig
{
    [JsonPropertyName("Name")]
    public string? Name { get; set; }

    [JsonPropertyName("Key")]
    public string? Key { get; set; }
}
