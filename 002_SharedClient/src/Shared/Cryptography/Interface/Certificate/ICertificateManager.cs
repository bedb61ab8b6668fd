using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate;

/// <summary>
/// Keeps certificates by name: CA certificates, client PKCS#12 bundles and authentication
/// certificates.
/// </summary>
public interface ICertificateManager
{
    /// <summary>
    /// Certificates with a private key that can be used for client authentication, from the
    /// user's or the local computer's personal store.
    /// </summary>
    List<X509Certificate2> FindAuthenticationCertificates(bool localComputer);

    void StoreCertificate(string name, byte[] certificate);

    byte[]? GetCertificate(string name, bool useSystemStore);

    void RemoveCertificate(string name);

    void StoreP12(string distinguishedName, byte[] pkcs12);

    byte[]? GetP12(string distinguishedName);

    /// <summary>
    /// Imports the PKCS#12 bundle into the user's personal store; returns the certificate's name,
    /// or null when it could not be imported.
    /// </summary>
    string? StoreAuthenticationP12(byte[] pkcs12, string password);

    void Wipe();
}
