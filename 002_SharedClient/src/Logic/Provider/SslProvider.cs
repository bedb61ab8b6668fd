using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes the RSA key pair of a VPN client certificate and packs the signed certificate with it.
/// </summary>
public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        throw new NotImplementedException("issue 7");
    }

    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        throw new NotImplementedException("issue 7");
    }
}
