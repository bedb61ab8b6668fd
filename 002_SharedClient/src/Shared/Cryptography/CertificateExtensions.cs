using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// <summary>
    /// The certificate that signed the file, or null when the file carries no signature.
    /// </summary>
    public static X509Certificate2? GetAppCertificate(this string path)
    {
        try
        {
            return new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static string GetSha256Thumbprint(this X509Certificate2 certificate)
    {
        return certificate.GetCertHashString(HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// The lower-case SHA-256 fingerprint of a Base64 DER certificate.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string base64Certificate)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64Certificate));
        return certificate.GetSha256Thumbprint().ToLowerInvariant();
    }

    public static string GetSimpleName(this X509Certificate2 certificate)
    {
        return certificate.GetNameInfo(X509NameType.SimpleName, false);
    }
}
