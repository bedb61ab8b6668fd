using System.Web;
using Shared.Client.Resources;

namespace Shared.Client.Url;

/// <summary>
/// Reads profile URLs: https://host[:port]/?fingerprint=…&amp;provider=…[&amp;name=…][&amp;nextFingerprint=…][&amp;spa=…].
/// The query names are written once here.
/// </summary>
public static class UrlFormatter
{
    public const string FingerprintParameter = "fingerprint";
    public const string NextFingerprintParameter = "nextFingerprint";
    public const string ProviderParameter = "provider";
    public const string NameParameter = "name";
    public const string SpaParameter = "spa";

    /// <summary>
    /// Returns the controller address (scheme, host and port) of a profile URL and the settings it
    /// carries. Throws UrlException when the URL cannot be used, or when one of the collectives
    /// under administrator control owns it (its CA fingerprint).
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string>? collectivesControlledByAdmin,
        out ParsedUrlConfigContract parsedUrlConfigContract)
    {
        var parsed = new ParsedUrlConfigContract();
        parsedUrlConfigContract = parsed;

        if (string.IsNullOrWhiteSpace(url))
        {
            throw new UrlException("The profile URL is empty.", DisplayMessages.InvalidControllerUrl);
        }

        var text = url.Trim();
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(uri.Host))
        {
            throw new UrlException($"'{url}' is not a valid controller URL.", DisplayMessages.InvalidControllerUrl);
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        parsedUrlConfigContract.CaFingerprint = Normalize(query[FingerprintParameter]);
        parsedUrlConfigContract.NextCaFingerprint = Normalize(query[NextFingerprintParameter]);
        parsedUrlConfigContract.IdentityProviderName = EmptyToNull(query[ProviderParameter]);
        parsedUrlConfigContract.ProfileName = EmptyToNull(query[NameParameter]);
        parsedUrlConfigContract.Spa = EmptyToNull(query[SpaParameter]);

        if (parsedUrlConfigContract.IdentityProviderName == null)
        {
            throw new UrlException($"The controller URL '{url}' names no identity provider.", DisplayMessages.InvalidControllerUrl);
        }

        if (parsed.CaFingerprint != null && collectivesControlledByAdmin != null &&
            collectivesControlledByAdmin.Any(collective =>
                string.Equals(collective, parsed.CaFingerprint, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UrlException($"The profiles of the collective of '{uri.Host}' are controlled by its administrator.",
                DisplayMessages.ProfilesControlledByAdmin);
        }

        return new UriBuilder(uri.Scheme, uri.Host, uri.Port).Uri;
    }

    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Fingerprints may be written with colons and in any case; they are kept as lowercase hex.
    /// </summary>
    private static string? Normalize(string? fingerprint) =>
        EmptyToNull(fingerprint)?.Replace(":", "", StringComparison.Ordinal).ToLowerInvariant();
}
