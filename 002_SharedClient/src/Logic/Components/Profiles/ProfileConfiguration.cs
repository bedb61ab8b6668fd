using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as an administrator configured it, before the controller was asked for its identity
/// provider.
/// </summary>
public class ProfileConfiguration
{
    public ProfileConfiguration(string name, ControllerUrl controllerUrl, string caFingerprint,
        string identityProviderName, Grouping? grouping)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProviderName = identityProviderName;
        Grouping = grouping;
    }

    public string Name { get; }

    public ControllerUrl ControllerUrl { get; }

    public string CaFingerprint { get; }

    public string IdentityProviderName { get; }

    public Grouping? Grouping { get; }

    /// <summary>
    /// Same controller and collective; the identity provider may differ.
    /// </summary>
    public bool IsSameProfileAs(Profile profile)
    {
        return string.Equals(ControllerUrl.Url.Host, profile.ControllerUrl.Url.Host, StringComparison.OrdinalIgnoreCase)
               && ControllerUrl.Url.Port == profile.ControllerUrl.Url.Port
               && string.Equals(CaFingerprint, profile.CaFingerprint, StringComparison.OrdinalIgnoreCase);
    }

    public string ToLogString() => $"profile configuration '{Name}' ({ControllerUrl}, {IdentityProviderName})";
}
