using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// A status request; with ShowDetails the answer lists each site.
/// </summary>
public class StatusContract
{
    [JsonPropertyName("showDetails")]
    public bool ShowDetails { get; set; }
}
