using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Cryptography.Interface.Certificate;

/// <summary>
/// Signs with the private key of a stored authentication certificate and keeps its PIN.
/// </summary>
public interface ISignableSecureCertificate
{
    SmartCardProperties GetSmartCardProperties(SecureCertificate certificate);

    byte[]? SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] dataToSign, SecureString pin);

    byte[]? SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin);

    byte[]? FetchSecureCertificateDer(SecureCertificate certificate);

    SecureString? FetchCertificatePin(string thumbprint);

    void StoreCertificatePin(string thumbprint, SecureString? pin);

    void RemoveCertificatePin(string thumbprint);
}
