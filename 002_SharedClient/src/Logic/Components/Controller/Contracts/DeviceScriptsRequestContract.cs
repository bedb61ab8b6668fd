using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The names of the device scripts to download.
/// </summary>
public class DeviceScriptsRequestContract
{
    [JsonPropertyName("names")]
    public List<string> Names { get; set; } = [];
}
