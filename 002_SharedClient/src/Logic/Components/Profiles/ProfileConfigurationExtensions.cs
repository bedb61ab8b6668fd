/*
 * Turns administrator profile contracts into validated configurations and compares them with
 * existing profiles. A configuration and a profile count as the same when IsSameProfileAs holds
 * and their identity provider names match ignoring case. On that basis it selects new
 * configurations, collective profiles whose name or group changed, collective profiles no longer
 * configured, and user-added profiles under the collective's CA. Each selection is returned as a
 * list.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Compares administrator-configured profiles with the profiles the client has.
/// </summary>
public static class ProfileConfigurationExtensions
{
    /// <summary>
    /// Throws ArgumentException when a configured profile URL cannot be used.
    /// </summary>
    public static List<ProfileConfiguration> ToProfileConfigurations(this IEnumerable<ProfileConfigurationContract>? contracts)
    {
        var configurations = new List<ProfileConfiguration>();
        // A null contract list gives an empty result.
        foreach (var contract in contracts ?? [])
        {
            Uri url;
            ParsedUrlConfigContract parsed;
            try
            {
                url = UrlFormatter.ValidateControllerUrl(contract.Url, null, out parsed);
            }
            catch (UrlException e)
            {
                // Rewrapped so every bad URL is reported as an ArgumentException, with the
                // original as inner exception. One bad URL fails the whole list.
                throw new ArgumentException(e.Message, nameof(contracts), e);
            }

            if (parsed.CaFingerprint == null)
            {
                throw new ArgumentException($"The configured profile URL '{contract.Url}' has no CA fingerprint.", nameof(contracts));
            }

            // The name comes from the configured name, then the URL's profile name, then host and
            // provider joined. Example: host gw.local with provider corp gives "gw.local-corp".
            var name = contract.Name ?? parsed.ProfileName ?? (url.Host + "-" + parsed.IdentityProviderName);
            // A group without a weight gets weight 0; no group means no grouping.
            var grouping = contract.Group == null ? null : new Grouping(contract.Group, contract.Weight ?? 0);
            configurations.Add(new ProfileConfiguration(name, new ControllerUrl(url, parsed.Spa), parsed.CaFingerprint,
                parsed.IdentityProviderName!, grouping));
        }

        return configurations;
    }

    /// <summary>
    /// Configured profiles that no existing profile matches by controller, collective and identity
    /// provider.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this IEnumerable<ProfileConfiguration> configurations,
        IEnumerable<Profile> profiles)
    {
        // Listed once so the profiles are not enumerated again for every configuration.
        var profileList = profiles.ToList();
        return configurations.Where(configuration => !profileList.Any(profile =>
            configuration.IsSameProfileAs(profile) && HasSameIdentityProvider(configuration, profile))).ToList();
    }

    /// <summary>
    /// Profiles of this collective whose configuration changed its name or group, rebuilt from the
    /// configuration.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this IEnumerable<ProfileConfiguration> configurations,
        IEnumerable<Profile> profiles, string configuringCollective)
    {
        var updated = new List<Profile>();
        foreach (var profile in profiles.Where(profile => IsConfiguredBy(profile, configuringCollective)))
        {
            // configurations is enumerated again for every profile, and the first match wins.
            var configuration = configurations.FirstOrDefault(configuration =>
                configuration.IsSameProfileAs(profile) && HasSameIdentityProvider(configuration, profile));
            if (configuration == null)
            {
                continue;
            }

            // Any change of name, group name or weight counts, including a group that was added or
            // dropped.
            if (configuration.Name != profile.Name || configuration.Grouping?.Name != profile.Grouping?.Name ||
                configuration.Grouping?.Weight != profile.Grouping?.Weight)
            {
                // Keeps the existing identity provider and sets the configuring collective on the
                // rebuilt profile.
                updated.Add(new Profile(configuration, profile.IdentityProvider, configuringCollective));
            }
        }

        return updated;
    }

    /// <summary>
    /// Profiles the user added to the controller of this collective.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this IEnumerable<Profile> profiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        // User-added means no configuring collective; belonging means the same CA fingerprint,
        // compared ignoring case.
        return profiles.Where(profile => string.IsNullOrEmpty(profile.ConfiguringCollective) &&
                                         string.Equals(profile.CaFingerprint, configuringCollectiveIdentifier.CaFingerprint,
                                             StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Profiles of this collective that its configuration no longer lists.
    /// </summary>
    public static IEnumerable<Profile> SelectRemovedProfiles(this IEnumerable<Profile> profiles,
        IEnumerable<ProfileConfiguration> configurations, string configuringCollective)
    {
        var configurationList = configurations.ToList();
        return profiles.Where(profile => IsConfiguredBy(profile, configuringCollective) &&
                                         !configurationList.Any(configuration =>
                                             configuration.IsSameProfileAs(profile) &&
                                             HasSameIdentityProvider(configuration, profile))).ToList();
    }

    private static bool IsConfiguredBy(Profile profile, string configuringCollective) =>
        string.Equals(profile.ConfiguringCollective, configuringCollective, StringComparison.OrdinalIgnoreCase);

    private static bool HasSameIdentityProvider(ProfileConfiguration configuration, Profile profile) =>
        profile.IdentityProvider.Name.Equals(configuration.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase);
}
