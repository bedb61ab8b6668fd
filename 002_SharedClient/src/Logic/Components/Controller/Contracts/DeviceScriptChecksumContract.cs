using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Name and checksum of a device script the controller expects the client to hold.
/// </summary>
public class DeviceScriptChecksumContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("checksum")]
    public string Checksum { get; set; } = "";

    public override string ToString() => $"{Name} ({Checksum})";
}
