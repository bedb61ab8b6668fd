/*
 * Holds a device script's name, checksum and content as read from JSON, each left empty when
 * absent.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A device script downloaded from the controller.
/// </summary>
public class DeviceScriptFileContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("checksum")]
    public string Checksum { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    /// <summary>
    /// Shows only the name and checksum, so the content stays out of the text.
    /// </summary>
    public override string ToString() => $"{Name} ({Checksum})";
}
