using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the web UI shows about the current session.
/// </summary>
public class SessionDetails
{
    [JsonPropertyName("portalBannerShown")]
    public bool PortalBannerShown { get; set; }

    /// <summary>
    /// The sites the logged-in user is entitled to; empty while logged out.
    /// </summary>
    [JsonPropertyName("sites")]
    public List<string> Sites { get; set; } = [];
}
