using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The settings a service lets the configurator read and change.
/// </summary>
public interface IConfiguratorManager
{
    Credentials GetCredentials();

    void StoreCredentials(Credentials credentials);

    void RemoveCredentials();

    /// <summary>
    /// The profile link the configurator set, or null.
    /// </summary>
    Uri? ControllerUrl { get; set; }

    void RemoveControllerUrl();

    void RemoveProfilesControlledByAdminCollectives();

    /// <summary>
    /// Removes the stored CA certificate of the controller host.
    /// </summary>
    void RemoveCaCert(string controllerUrl);

    LogLevel LogLevel { get; set; }

    /// <summary>
    /// The simple name of the certificate to sign in with, or null or empty.
    /// </summary>
    string PreferredAuthenticationCertificateName { get; set; }

    bool UseLocalComputerCertificateStore { get; set; }

    /// <summary>
    /// Imports a p12/pfx file; returns the name of the certificate stored, or null.
    /// </summary>
    string? StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

    void RemoveAuthenticationCertificateName();

    /// <summary>
    /// The stored certificate named PreferredAuthenticationCertificateName, or null.
    /// </summary>
    SecureCertificate? GetAuthenticationCert();

    List<SecureCertificate> GetLocalComputerCertificates();
}
