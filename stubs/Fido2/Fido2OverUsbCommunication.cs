// Stands in for the FIDO2 over USB (HID) connection to a security key, which the product talks to
// through a device driver. This stand-in sees no device, so it always reports no authenticator.
namespace Shared.FIDO2;

/// <summary>
/// The connection to FIDO2 security keys on USB.
/// </summary>
public class Fido2OverUsbCommunication
{
    /// <summary>
    /// The paths of the security keys found; none in this stand-in.
    /// </summary>
    public IReadOnlyList<string> FindAuthenticators()
    {
        return Array.Empty<string>();
    }
}
