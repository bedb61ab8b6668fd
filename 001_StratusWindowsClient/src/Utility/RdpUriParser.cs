using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Parses RDP URIs of the form
///     <c>rdp://full%20address=s:host[:port]&amp;screen%20mode%20id=i:1</c>
///     into the list of arguments to pass to <c>mstsc.exe</c>.
/// </summary>
public static class RdpUriParser
{
    private const string Scheme = "rdp://";
    private const string StringParameter = "=s:";
    private const string IntegerParameter = "=i:";

    /// <summary>
    ///     Maps a well-known mstsc parameter name (matching against
    ///     is case-sensitive and uses the exact names mstsc writes
    ///     into RDP URIs) to its mstsc command-line representation.
    /// </summary>
    private class MstscParameter
    {
        public ParamKind Kind { get; init; }
        public string? Value { get; init; }
        public int MinValue { get; init; } = int.MinValue;
        public int MaxValue { get; init; } = int.MaxValue;
        public int FlagOffValue { get; init; }
    }

    /// <summary>
    /// StringAddress becomes prefix plus checked address, IntFlag a bare switch, IntValue prefix
    /// plus number.
    /// </summary>
    private enum ParamKind { StringAddress, IntFlag, IntValue }

    /// <summary>
    ///     Known mstsc parameters. String values are forwarded
    ///     verbatim if they match <see cref="AddressRegex"/>; integer
    ///     values are forwarded verbatim if they fall within the
    ///     declared range; integer flags use a non-default value to
    ///     indicate the flag is "on".
    /// </summary>
    private static readonly IDictionary<string, MstscParameter> Parameters =
        new Dictionary<string, MstscParameter>(StringComparer.Ordinal)
        {
            ["full address"] = new() { Value = "/v:", Kind = ParamKind.StringAddress },
            ["gatewayhostname"] = new() { Value = "/g:", Kind = ParamKind.StringAddress },
            ["use multimon"] = new() { Value = "/multimon", Kind = ParamKind.IntFlag, MinValue = 0, MaxValue = 1, FlagOffValue = 0 },
            ["screen mode id"] = new() { Value = "/f", Kind = ParamKind.IntFlag, MinValue = 1, MaxValue = 2, FlagOffValue = 1 },
            ["prompt for credentials on client"] = new() { Value = "/prompt", Kind = ParamKind.IntFlag, MinValue = 0, MaxValue = 1, FlagOffValue = 0 },
            ["desktopheight"] = new() { Value = "/h:", Kind = ParamKind.IntValue, MinValue = 200, MaxValue = 2048 },
            ["desktopwidth"] = new() { Value = "/w:", Kind = ParamKind.IntValue, MinValue = 200, MaxValue = 2048 },
        };

    /// <summary>
    ///     Validates a target host or <c>host:port</c> pair before
    ///     building an <c>mstsc.exe</c> command line. Accepts
    ///     bracketed IPv6 literals and basic DNS hostnames. The mstsc
    ///     port range is 1-65535.
    /// </summary>
    private static readonly Regex AddressRegex = new(
        @"^(?:[A-Za-z0-9][A-Za-z0-9.\-]*|\[[0-9A-Fa-f:.]+\])(?::(?:[1-9]|[1-9][0-9]{1,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5]))?$",
        RegexOptions.Compiled);

    /// <summary>
    ///     Parses an RDP URI into the argument list to pass to mstsc.
    ///     Recognised mstsc parameters are mapped via
    ///     <see cref="Parameters"/>; unrecognised or malformed entries
    ///     are silently dropped. Returns an empty list if the URI is
    ///     null, empty, or not an RDP URI.
    /// </summary>
    /// <param name="uri">URI of the RDP connection.</param>
    /// <returns>List of arguments for call to mstsc.</returns>
    /*
    Example URI with default values:

    rdp://full%20address=s:host.domain.com&
	  desktopwidth=i:1280&
	  desktopheight=i:1024&
	  use%20multimon=i:0&
	  screen%20mode%20id=i:1&
	  prompt%20for%20credentials%20on%20client=i:0&
	  gatewayhostname=s:gateway.fqdn.com

    Examples:
    rdp://full%20address=s:host.domain.com&desktopwidth=i:1780&desktopheight=i:1280&use%20multimon=i:0&screen%20mode%20id=i:2
    rdp://full%20address=s:host.domain.com:1098&use%20multimon=i:1
    rdp://full%20address=s:host.domain.com:1090&use%20multimon=i:1&screen%20mode%20id=i:2&desktopwidth=i:1920&desktopheight=i:1080
    */
    public static List<string> Parse(string uri)
    {
        List<string> result = new();

        if (string.IsNullOrEmpty(uri) ||
            !uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("URI is not an RDP URI.");
            return result;
        }

        foreach (string rawItem in uri[Scheme.Length..]
            .TrimEnd('/')
            .Split('&'))
        {
            string item;
            try
            {
                // Each item is unescaped after splitting on '&', so an encoded %26 stays within
                // its own item.
                item = Uri.UnescapeDataString(rawItem);
            }
            catch (UriFormatException)
            {
                // Skip malformed percent-encoding rather than aborting the whole parse.
                continue;
            }

            int equalsIndex = item.IndexOf('=');
            // Items without '=', or with '=' first, have no name and are skipped.
            if (equalsIndex <= 0)
            {
                continue;
            }
            string paramName = item[..equalsIndex];

            // Names match case-sensitively after unescaping, so "Full Address" is ignored.
            if (!Parameters.TryGetValue(paramName, out MstscParameter? parameter))
            {
                continue;
            }

            (bool matched, string arg) = TryBuildArg(item, parameter);
            if (matched)
            {
                result.Add(arg);
            }
        }

        return result;
    }

    private static (bool matched, string arg) TryBuildArg(string item, MstscParameter parameter)
    {
        switch (parameter.Kind)
        {
            case ParamKind.StringAddress:
                return TryBuildStringAddress(item, parameter);

            case ParamKind.IntFlag:
                return TryBuildIntFlag(item, parameter);

            case ParamKind.IntValue:
                return TryBuildIntValue(item, parameter);

            default:
                return (false, null!);
        }
    }

    /// <summary>
    ///     Builds an mstsc string-address parameter (<c>/v:</c> or
    ///     <c>/g:</c>) forwarding the value verbatim.
    /// </summary>
    private static (bool matched, string arg) TryBuildStringAddress(string item, MstscParameter parameter)
    {
        // The first "=s:" is searched, so a string marker on an integer parameter, or the reverse,
        // is not found and the item is dropped.
        int stringIndex = item.IndexOf(StringParameter, StringComparison.Ordinal);
        if (stringIndex < 0)
        {
            return (false, null!);
        }

        string value = item[(stringIndex + StringParameter.Length)..];

        if (!AddressRegex.IsMatch(value))
            return (false, null!);

        return (true, parameter.Value + value);
    }

    /// <summary>
    ///     Builds an mstsc two-state integer flag (<c>/multimon</c>,
    ///     <c>/f</c>, <c>/prompt</c>). The parameter is emitted only
    ///     when the URI carries a value other than the per-parameter
    ///     <see cref="MstscParameter.FlagOffValue"/>; otherwise the
    ///     flag is omitted so mstsc keeps its default.
    /// </summary>
    private static (bool matched, string arg) TryBuildIntFlag(string item, MstscParameter parameter)
    {
        (bool ok, int value) = TryGetInt(item, parameter);
        // The off value drops the item as well, and mstsc's own default then applies.
        if (!ok || value == parameter.FlagOffValue)
        {
            return (false, null!);
        }

        return (true, parameter.Value!);
    }

    /// <summary>
    ///     Builds an mstsc integer-valued parameter (<c>/h</c>,
    ///     <c>/w</c>); forwards the integer verbatim with its
    ///     declared prefix.
    /// </summary>
    private static (bool matched, string arg) TryBuildIntValue(string item, MstscParameter parameter)
    {
        (bool ok, int value) = TryGetInt(item, parameter);
        if (!ok) return (false, null!);

        return (true, parameter.Value + value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    ///     Reads and validates the <c>=i:&lt;number&gt;</c> segment of
    ///     a URI item against the parameter's declared range.
    /// </summary>
    private static (bool ok, int value) TryGetInt(string item, MstscParameter parameter)
    {
        int intIndex = item.IndexOf(IntegerParameter, StringComparison.Ordinal);
        if (intIndex < 0) return (false, 0);

        // NumberStyles.None rejects sign, spaces and separators; with "i:+5" or "i:-1" the item is
        // dropped.
        bool ok = int.TryParse(item[(intIndex + IntegerParameter.Length)..], NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                  && value >= parameter.MinValue && value <= parameter.MaxValue;

        return (ok, value);
    }
}
