using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Decomposed components of an <c>smb://</c> URI.
/// </summary>
/// <param name="ShareRoot">The first path segment prefixed with <c>\\host\</c>; suitable for <c>WNetAddConnection2</c>. Empty when the URI carries no share.</param>
/// <param name="FullPath">The complete UNC path (<c>\\host\share\rest</c>) suitable for Explorer; equals <c>\\host</c> when the URI carries no path.</param>
/// <param name="User">URL-decoded userinfo user, or empty when the URI carries no credentials.</param>
/// <param name="Password">URL-decoded userinfo password, or empty when the URI carries no credentials.</param>
public sealed record SmbUriComponents(
    string ShareRoot,
    string FullPath,
    string User,
    string Password);

/// <summary>
///     Parses <c>smb://[user[:password]@]host/share[/path]</c>
///     (and the no-userinfo form <c>smb://host/share[/path]</c>)
///     into UNC-style components. Each component is validated after
///     percent-decoding; rejected components raise
///     <see cref="FormatException"/>.
/// </summary>
public static class SmbUriParser
{
    private const string Scheme = "smb://";

    /// <summary>Allowed characters of a NetBIOS or DNS host name; <c>.</c> and <c>..</c> are rejected.</summary>
    private static readonly Regex HostRegex = new(
        @"^(?!\.{1,2}$)[A-Za-z0-9.\-]+$",
        RegexOptions.Compiled);

    /// <summary>
    ///     Shared username pattern.
    /// </summary>
    private static readonly Regex UserRegex = UriParserUtils.UserRegex;

    /// <summary>
    ///     Path-segment characters that are reserved on Windows and
    ///     must not appear anywhere in a UNC path.
    /// </summary>
    private static readonly char[] PathReservedChars = { '\\', ':', '?', '*', '<', '>', '|', '"' };

    /// <summary>
    ///     Parses an <c>smb://</c> URI into its components.
    /// </summary>
    /// <param name="uri">URI of the SMB path.</param>
    public static SmbUriComponents Parse(string uri)
    {
        if (string.IsNullOrEmpty(uri))
            throw new FormatException("SMB URI is null or empty.");

        if (!uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("SMB URI must start with 'smb://'.");

        string body = uri.Substring(Scheme.Length);
        if (string.IsNullOrEmpty(body))
            throw new FormatException("SMB URI has no authority component.");

        // Split the authority from the path; the path is URL-decoded as a whole.
        string authority;
        string decodedPath = string.Empty;
        // The first '/' ends the authority, so an '@' or ':' that follows belongs to the path.
        int slashIndex = body.IndexOf('/');
        if (slashIndex >= 0)
        {
            authority = body.Substring(0, slashIndex);
            // The path is decoded as a whole, so %2F becomes a segment separator; separators and
            // reserved characters are checked only after decoding.
            decodedPath = Decode(body.Substring(slashIndex + 1));
        }
        else
        {
            authority = body;
        }

        // Split the optional user-info from the host.
        string user = string.Empty;
        string password = string.Empty;
        string encodedHost;
        // The last '@' separates host from userinfo, so a password with a raw '@' stays in the
        // userinfo.
        int atIndex = authority.LastIndexOf('@');
        if (atIndex >= 0)
        {
            string userInfo = authority.Substring(0, atIndex);
            encodedHost = authority.Substring(atIndex + 1);
            // The first ':' separates user from password, so the password may hold further colons.
            int colonIndex = userInfo.IndexOf(':');
            if (colonIndex >= 0)
            {
                user = Decode(userInfo.Substring(0, colonIndex));
                password = Decode(userInfo.Substring(colonIndex + 1));
            }
            else
            {
                user = Decode(userInfo);
            }
        }
        else
        {
            encodedHost = authority;
        }

        // The host is decoded before its regex check, so encoded characters cannot get past it.
        string host = Decode(encodedHost);
        RejectControlChars(host, "host");
        RejectControlChars(user, "user");
        RejectControlChars(password, "password");
        RejectControlChars(decodedPath, "path");

        if (!HostRegex.IsMatch(host))
            throw new FormatException("Invalid host in SMB URI.");

        if (atIndex >= 0 && string.IsNullOrEmpty(user))
            throw new FormatException("SMB URI has an empty username in its userinfo.");

        if (!string.IsNullOrEmpty(user) && !UserRegex.IsMatch(user))
            throw new FormatException("Invalid user in SMB URI.");

        // Compose UNC components. Path segments may not contain backslash, colon, etc.
        string shareRoot = string.Empty;
        string fullPath = $@"\\{host}";
        if (!string.IsNullOrEmpty(decodedPath))
        {
            // Empty segments are dropped, so "share//dir/" gives \\host\share\dir.
            string[] segments = decodedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // "." and ".." are rejected so the path cannot climb above the share root passed to
            // WNetAddConnection2W.
            if (segments.Any(segment =>
                    string.Equals(segment, ".", StringComparison.Ordinal) ||
                    string.Equals(segment, "..", StringComparison.Ordinal) ||
                    segment.IndexOfAny(PathReservedChars) >= 0))
                throw new FormatException("Invalid path segment in SMB URI.");

            if (segments.Length > 0)
            {
                shareRoot = $@"\\{host}\{segments[0]}";
                fullPath = $@"\\{host}\{string.Join(@"\", segments)}";
            }
        }

        // Require a share path when any credentials were supplied.
        if (string.IsNullOrEmpty(shareRoot) &&
            (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password)))
            throw new FormatException("SMB URI with credentials must specify a share.");

        return new SmbUriComponents(shareRoot, fullPath, user, password);
    }

    private static string Decode(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException e)
        {
            throw new FormatException("Invalid percent-encoding in SMB URI.", e);
        }
    }

    private static void RejectControlChars(string value, string fieldName)
    {
        if (string.IsNullOrEmpty(value))
            return;

        // Characters below space (codes 0-31) are rejected; DEL (127) and characters above it
        // pass.
        if (value.Any(c => c < ' '))
            throw new FormatException("Invalid character in " + fieldName + " of SMB URI.");
    }
}
