using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The client version the controller offers, and where its installer is downloaded from.
/// </summary>
public class ClientUpdateContract
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    public override string ToString() => $"[ClientUpdate: Version {Version}, DownloadUrl {DownloadUrl}]";
}
