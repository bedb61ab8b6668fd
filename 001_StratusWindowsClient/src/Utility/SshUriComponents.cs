namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Decomposed components of an <c>ssh://</c> URI.
/// </summary>
/// <param name="Host">Host name or IP address; an IPv6 literal without its brackets.</param>
/// <param name="User">URL-decoded user, or empty when the URI carries none.</param>
/// <param name="Port">Port, or null when the URI carries none.</param>
public sealed record SshUriComponents(
    string Host,
    string User,
    int? Port);
