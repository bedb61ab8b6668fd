using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A login through the external (SAML) identity provider.
/// </summary>
public class LoginSamlContract
{
    /// <summary>
    /// The UI connection that asked, so the login page goes back to it.
    /// </summary>
    [JsonPropertyName("liveAppInstance")]
    public Guid LiveAppInstance { get; set; }

    /// <summary>
    /// True to log in as another user.
    /// </summary>
    [JsonPropertyName("switchUser")]
    public bool SwitchUser { get; set; }
}
