/*
 * JSON payload carrying one path, serialized under the key "path".
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Updater.Contracts;

public class UpdateContract
{
    [JsonPropertyName("path")]
    public string Path { get; set; }
}
