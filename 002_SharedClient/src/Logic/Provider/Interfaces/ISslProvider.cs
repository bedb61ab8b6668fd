using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Makes the key pair of a VPN client certificate and packs the signed certificate with its key.
/// </summary>
public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    /// <summary>
    /// The signed certificate with the pair's private key, as base64 PKCS#12.
    /// </summary>
    string CreateCertificate(RsaKeyPair keyPair, string signedCertificate);
}
