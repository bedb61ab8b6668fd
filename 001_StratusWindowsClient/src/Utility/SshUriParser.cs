using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Parses <c>ssh://[user@]host[:port][/]</c> into its components.
///     Each component is validated after percent-decoding; rejected
///     components raise <see cref="FormatException"/>.
/// </summary>
public static class SshUriParser
{
    private const string Scheme = "ssh://";

    /// <summary>A DNS host name or IPv4 address; it may not start with <c>-</c>, as it is the last argument of the ssh client.</summary>
    private static readonly Regex HostRegex = new(
        @"^[A-Za-z0-9][A-Za-z0-9.\-]*$",
        RegexOptions.Compiled);

    private static readonly Regex Ipv6Regex = new(
        @"^[0-9A-Fa-f:.]+$",
        RegexOptions.Compiled);

    /// <summary>
    ///     Shared username pattern, also applied to a user typed at the prompt.
    /// </summary>
    public static readonly Regex UserRegex = UriParserUtils.UserRegex;

    /// <summary>
    ///     Parses an <c>ssh://</c> URI into its components.
    /// </summary>
    /// <param name="uri">URI of the SSH connection.</param>
    public static SshUriComponents Parse(string uri)
    {
        if (string.IsNullOrEmpty(uri))
            throw new FormatException("SSH URI is null or empty.");

        if (!uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("SSH URI must start with 'ssh://'.");

        // The authority ends at the first '/'; a path has no meaning for a shell login.
        string authority = uri.Substring(Scheme.Length);
        int slashIndex = authority.IndexOf('/');
        if (slashIndex >= 0)
            authority = authority.Substring(0, slashIndex);

        string user = string.Empty;
        int atIndex = authority.LastIndexOf('@');
        if (atIndex >= 0)
        {
            user = Decode(authority.Substring(0, atIndex));
            authority = authority.Substring(atIndex + 1);
            if (!UserRegex.IsMatch(user))
                throw new FormatException("Invalid user in SSH URI.");
        }

        string encodedHost = authority;
        string? encodedPort = null;
        if (authority.StartsWith('['))
        {
            // A bracketed IPv6 literal; a port may follow the closing bracket.
            int closeIndex = authority.IndexOf(']');
            if (closeIndex < 0)
                throw new FormatException("Unclosed IPv6 address in SSH URI.");

            encodedHost = authority.Substring(1, closeIndex - 1);
            string rest = authority.Substring(closeIndex + 1);
            if (rest.Length > 0)
            {
                if (rest[0] != ':')
                    throw new FormatException("Invalid text after the IPv6 address in SSH URI.");
                encodedPort = rest.Substring(1);
            }
        }
        else
        {
            int colonIndex = authority.IndexOf(':');
            if (colonIndex >= 0)
            {
                encodedHost = authority.Substring(0, colonIndex);
                encodedPort = authority.Substring(colonIndex + 1);
            }
        }

        string host = Decode(encodedHost);
        bool bracketed = authority.StartsWith('[');
        if (!(bracketed ? Ipv6Regex : HostRegex).IsMatch(host))
            throw new FormatException("Invalid host in SSH URI.");

        int? port = null;
        if (encodedPort != null)
        {
            // NumberStyles.None rejects signs and spaces; ssh ports are 1-65535.
            if (!int.TryParse(encodedPort, NumberStyles.None, CultureInfo.InvariantCulture, out int value) ||
                value < 1 || value > 65535)
                throw new FormatException("Invalid port in SSH URI.");
            port = value;
        }

        return new SshUriComponents(host, user, port);
    }

    private static string Decode(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException e)
        {
            throw new FormatException("Invalid percent-encoding in SSH URI.", e);
        }
    }
}
