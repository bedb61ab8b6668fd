using Shared.Client.DeviceClaims.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Names the on-boarding cookie of a user on a device. The prefix is the controller CA's
/// fingerprint, so a CA migration can rename every cookie of that controller at once.
/// </summary>
public static class ControllerOnBoarding
{
    private const string Separator = ":";

    public static string GetOnBoardingPrefix(string? caCertificate)
    {
        return (caCertificate?.GetSha256ThumbprintLower() ?? "") + Separator;
    }

    /// <summary>
    /// Null when the provider does not know its user yet, e.g. a web login before it has finished.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider provider, DeviceInfo? deviceInfo)
    {
        string? username = provider switch
        {
            CredentialProvider credentialProvider => credentialProvider.Credentials?.Username,
            SamlProvider samlProvider => samlProvider.Username,
            _ => null
        };

        return DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo);
    }

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? username, DeviceInfo? deviceInfo)
    {
        if (string.IsNullOrEmpty(username))
        {
            return null;
        }

        // The device is part of the key: the same user on-boards each device on its own.
        return GetOnBoardingPrefix(caCertificate) + username.ToLowerInvariant() + Separator + deviceInfo?.DeviceId;
    }
}
