using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The statuses of all deployed sites, by site name.
/// </summary>
public class Sites
{
    public Sites() : this(new Dictionary<string, SiteStatus>())
    {
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        Statuses = statuses;
    }

    [JsonPropertyName("statuses")]
    public Dictionary<string, SiteStatus> Statuses { get; set; }

    public override string ToString() => $"[Sites: {string.Join(";", Statuses)}]";
}
