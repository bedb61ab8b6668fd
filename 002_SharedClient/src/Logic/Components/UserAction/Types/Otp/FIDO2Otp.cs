namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A challenge for a FIDO2 security key, to register a key or to log in with one.
/// </summary>
public class FIDO2Otp(string challenge, bool isRegistration) : IOtpSeed
{
    public string Challenge { get; } = challenge;

    public bool IsRegistration { get; } = isRegistration;
}
