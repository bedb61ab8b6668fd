using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// A control-channel message for a site's gateway, as the driver's "send-to" carries it.
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("siteId")]
    public string SiteId { get; set; } = "";

    /// <summary>
    /// The JSON-RPC message itself.
    /// </summary>
    [JsonPropertyName("message")]
    public object? Message { get; set; }
}
