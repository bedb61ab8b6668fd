using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller and identity provider the user can connect with. Stored as JSON by the setup.
/// </summary>
public class Profile
{
    [JsonConstructor]
    public Profile(string name, ControllerUrl controllerUrl, string caFingerprint, IdentityProvider identityProvider)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
    }

    /// <summary>
    /// A profile an administrator configured; configuringCollective is the CA fingerprint of the
    /// collective that did.
    /// </summary>
    public Profile(ProfileConfiguration configuration, IdentityProvider identityProvider, string configuringCollective)
        : this(configuration.Name, configuration.ControllerUrl, configuration.CaFingerprint, identityProvider)
    {
        ConfiguringCollective = configuringCollective;
        Grouping = configuration.Grouping;
    }

    public string Name { get; }

    public ControllerUrl ControllerUrl { get; }

    /// <summary>
    /// SHA-256 fingerprint of the controller CA, lowercase hex.
    /// </summary>
    public string CaFingerprint { get; set; }

    public IdentityProvider IdentityProvider { get; }

    /// <summary>
    /// The CA fingerprint of the collective whose administrator configured this profile; null for
    /// a profile the user added.
    /// </summary>
    public string? ConfiguringCollective { get; set; }

    public Grouping? Grouping { get; set; }

    /// <summary>
    /// Identifies the profile by controller and identity provider.
    /// </summary>
    [JsonIgnore]
    public string ExtractedId => $"{ControllerUrl.Url.Host}:{ControllerUrl.Url.Port}/{IdentityProvider.Name}".ToLowerInvariant();

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";

    public override string ToString() => ToLogString();
}
