using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes the RSA key pair of a VPN client certificate and packs the signed certificate with it.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    /// <summary>
    /// The public key as PEM SubjectPublicKeyInfo, the private key as PEM PKCS#8.
    /// </summary>
    public RsaKeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(KeySize);
        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The signed certificate comes as PEM or base64 DER; it must be issued for the pair's key.
    /// </summary>
    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        using var certificate = signedCertificate.Contains("-----BEGIN", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(signedCertificate)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedCertificate.Trim()));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(keyPair.PrivateKey);
        using var withKey = certificate.CopyWithPrivateKey(rsa);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}
