using Shared.Client.Tokens;
namespace Shared.Client.App.Interfaces;

/// <summary>
/// The secret data of the client: certificates, cookies and the stored profiles, kept by the
/// platform between runs.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Raised when the stored data was replaced from outside, so the profiles must be read again.
    /// </summary>
    event Action OnReload;

    /// <summary>
    /// Replaces the stored data with a blob that an earlier run handed to the interface. Only the
    /// storage of a web client keeps its data in the interface.
    /// </summary>
    void SaveFromBlob(string blob) => throw new NotSupportedException("This storage is not kept by the interface.");

    void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);

    string? FetchCaCertificate(string hostname, bool useSystemStore);

    void RemoveCaCertificate(string hostname);

    void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);

    string? FetchNextCaCertificate(string hostname);

    void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

    void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);

    string? FetchClientCertificate(string distinguishedName);

    void RemoveClientCertificate(string distinguishedName);

    void StoreOnBoardingCookie(string key, string value);

    string? FetchOnBoardingCookie(string key);

    List<string> FetchProfileIds();

    void StoreProfile(string id, string data);

    string? LoadProfile(string id);

    void RemoveProfile(string id);

    /// <summary>
    /// Pairs of configuring collective identifier and configuration data; each pair is deleted
    /// from storage as it is read.
    /// </summary>
    IEnumerable<(string, string)> GetAndDeleteProfileConfigurations();

    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);

    /// <summary>
    /// The user name and password remembered for the profile; an empty password when none is.
    /// </summary>
    Credentials FetchCredentials(string profileId);

    /// <summary>
    /// Whether credentials are remembered for the profile, without fetching them (a service's
    /// storage hands its pair out only once).
    /// </summary>
    bool HasCredentials(string profileId);

    /// <summary>
    /// The user's certificates that may log in (client authentication, with a private key).
    /// </summary>
    List<SecureCertificate> FetchAuthenticationCertificates();

    void StoreCredentials(Credentials credentials, string profileId);

    void RemoveCredentials(string profileId);

    void Wipe();
}
