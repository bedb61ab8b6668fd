using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A device claim the controller asks the client to collect on demand.
/// </summary>
public class OnDemandClaimContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("command")]
    public string? Command { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    public override string ToString() => $"{Name}";
}
