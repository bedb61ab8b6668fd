/*
 * Maps one identity provider from the controller's JSON. Name and type default to empty strings,
 * so they are never null after construction.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider as the controller describes it.
/// </summary>
public class ProviderNameObject
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("redirectUrl")]
    public string? RedirectUrl { get; set; }

    /// <summary>
    /// Used in log lines, so it leaves out DisplayName and RedirectUrl.
    /// </summary>
    public override string ToString() => $"[Provider: Name '{Name}', Type '{Type}', Id {Id}]";
}
