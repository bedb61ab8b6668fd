using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// Single packet authorization for a site together with the mode the gateway uses it in.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    [JsonPropertyName("Mode")]
    public string Mode { get; set; } = "";
}
