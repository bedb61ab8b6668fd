using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// A service's status, its errors, its sites when details were asked for, and extra information.
/// </summary>
public class StatusResponseContract
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("errors")]
    public List<string>? Errors { get; set; }

    [JsonPropertyName("siteDetails")]
    public IEnumerable<SiteDetails>? SiteDetails { get; set; }

    [JsonPropertyName("extraInformation")]
    public List<string>? ExtraInformation { get; set; }
}
