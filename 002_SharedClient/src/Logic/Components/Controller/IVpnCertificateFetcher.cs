namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Has the controller sign a VPN client certificate for a public key; null when it did not.
/// </summary>
public interface IVpnCertificateFetcher
{
    string? SignVpnCertificate(string rsaPublicKey);
}
