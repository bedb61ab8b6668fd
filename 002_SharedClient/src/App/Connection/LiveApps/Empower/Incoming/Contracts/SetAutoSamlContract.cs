using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the SAML login starts by itself.
/// </summary>
public class SetAutoSamlContract
{
    /// <summary>
    /// True to start SAML login without waiting for the user.
    /// </summary>
    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; set; }
}
