using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Patterns shared by the URI parsers.
/// </summary>
public static class UriParserUtils
{
    /// <summary>
    ///     A user name, optionally with a domain (<c>DOMAIN\user</c> or
    ///     <c>user@domain</c>). It may not start with <c>-</c>, so it
    ///     cannot be read as an option by the program it is handed to.
    /// </summary>
    public static readonly Regex UserRegex = new(
        @"^[A-Za-z0-9_][A-Za-z0-9._@$\\\-]*$",
        RegexOptions.Compiled);
}
