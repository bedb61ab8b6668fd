namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The user's answer when a gateway asks to log in again: a password, a SAML token or data signed
/// with the user's certificate.
/// </summary>
public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; set; }

    public string? Password { get; set; }

    public string? SamlToken { get; set; }

    public SignedData? SignedData { get; set; }

    /// <summary>
    /// The password is never written out.
    /// </summary>
    public override string ToString()
    {
        return $"[RemedyProperties: {RemedyProperties}, Password: {(Password == null ? "none" : "***")}, SamlToken: {SamlToken != null}, SignedData: {SignedData != null}]";
    }
}
