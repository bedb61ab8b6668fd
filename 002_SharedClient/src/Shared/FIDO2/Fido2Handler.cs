using Shared.Debug;

namespace Shared.FIDO2;

/// <summary>
/// Second-factor checks with a FIDO2 security key, reached through the given connection.
/// </summary>
public class Fido2Handler
{
    private readonly Fido2OverUsbCommunication _communication;

    public Fido2Handler(Fido2OverUsbCommunication communication)
    {
        _communication = communication;
    }

    /// <summary>
    /// True when a security key is plugged in.
    /// </summary>
    public bool IsAuthenticatorPresent()
    {
        var authenticators = _communication.FindAuthenticators();
        Log.Debug($"Found {authenticators.Count} FIDO2 authenticator(s).");
        return authenticators.Count > 0;
    }
}
