// Part of the controller stand-in (stubs/Controller): the controller's CA and its HTTPS server
// certificate. The CA is kept in the state folder so that its fingerprint, which the profile URLs
// pin, stays the same from one start to the next; the server certificate is issued anew at each
// start for 127.0.0.1 and localhost.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography;

namespace Evsatix.Stubs.Controller;

public sealed class ControllerCertificates
{
    private const string CaFileName = "ca.pfx";

    private ControllerCertificates(X509Certificate2 ca, X509Certificate2 server)
    {
        Ca = ca;
        Server = server;
    }

    public X509Certificate2 Ca { get; }

    public X509Certificate2 Server { get; }

    /// <summary>
    /// The CA as base64 DER, the way the client stores it.
    /// </summary>
    public string CaBase64 => Convert.ToBase64String(Ca.RawData);

    public string CaPem => Ca.ExportCertificatePem();

    /// <summary>
    /// The fingerprint a profile URL carries: the client's own lower-case SHA-256 of the CA.
    /// </summary>
    public string CaFingerprint => CaBase64.GetSha256ThumbprintLower();

    public static ControllerCertificates LoadOrCreate(string stateFolder)
    {
        Directory.CreateDirectory(stateFolder);
        var caFile = Path.Combine(stateFolder, CaFileName);
        X509Certificate2 ca;
        if (File.Exists(caFile))
        {
            ca = X509CertificateLoader.LoadPkcs12FromFile(caFile, null, X509KeyStorageFlags.Exportable);
        }
        else
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Evsatix Controller Stand-in CA", key, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(caFile, created.Export(X509ContentType.Pfx));
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(caFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            ca = X509CertificateLoader.LoadPkcs12FromFile(caFile, null, X509KeyStorageFlags.Exportable);
        }

        return new ControllerCertificates(ca, IssueServerCertificate(ca));
    }

    /// <summary>
    /// Issues a client certificate for the public key the client sent (base64 SubjectPublicKeyInfo
    /// DER, or PEM), for the user's distinguished name; returns it as base64 DER.
    /// </summary>
    public string SignClientCertificate(string publicKey, string distinguishedName)
    {
        using var rsa = RSA.Create();
        if (publicKey.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            rsa.ImportFromPem(publicKey);
        }
        else
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
        }

        var request = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var certificate = request.Create(Ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30),
            RandomNumberGenerator.GetBytes(16));
        return Convert.ToBase64String(certificate.RawData);
    }

    /// <summary>
    /// A client certificate with its key for a user who logs in with a certificate: issued by the
    /// CA for CN=user, as PKCS#12 without a password.
    /// </summary>
    public byte[] IssueUserCertificate(string username)
    {
        using var key = RSA.Create(2048);
        var signed = SignClientCertificate(key.ExportSubjectPublicKeyInfoPem(), $"CN={username}");
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed));
        using var withKey = certificate.CopyWithPrivateKey(key);
        return withKey.Export(X509ContentType.Pkcs12);
    }

    /// <summary>
    /// True for a certificate (base64 DER) this CA issued, whose key signed it (base64, SHA-512
    /// RSA); the common name is the user it names.
    /// </summary>
    public bool IsIssuedByCa(string? certificateDer, string? signature, out string? commonName)
    {
        commonName = null;
        if (string.IsNullOrEmpty(certificateDer) || string.IsNullOrEmpty(signature))
        {
            return false;
        }

        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificateDer));
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!chain.Build(certificate))
        {
            return false;
        }

        using var key = certificate.GetRSAPublicKey();
        if (key == null || !key.VerifyData(certificate.RawData, Convert.FromBase64String(signature), HashAlgorithmName.SHA512,
                RSASignaturePadding.Pkcs1))
        {
            return false;
        }

        commonName = certificate.GetNameInfo(X509NameType.SimpleName, false);
        return true;
    }

    private static X509Certificate2 IssueServerCertificate(X509Certificate2 ca)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30),
            RandomNumberGenerator.GetBytes(16));
        using var withKey = issued.CopyWithPrivateKey(key);
        // Kestrel wants a certificate whose key came from a PKCS#12 load on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}
