namespace Shared.Client.Url;

/// <summary>
/// The settings a profile URL carries besides the controller address.
/// </summary>
public class ParsedUrlConfigContract
{
    /// <summary>
    /// SHA-256 fingerprint of the controller CA, lowercase hex.
    /// </summary>
    public string? CaFingerprint { get; set; }

    /// <summary>
    /// The fingerprint of the CA the controller will move to, when it announced one.
    /// </summary>
    public string? NextCaFingerprint { get; set; }

    public string? IdentityProviderName { get; set; }

    public string? ProfileName { get; set; }

    /// <summary>
    /// The single packet authorization mode, when the controller is behind one.
    /// </summary>
    public string? Spa { get; set; }
}
