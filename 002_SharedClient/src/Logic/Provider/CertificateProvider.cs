/*
 * Holds the CA and VPN client certificates for a controller connection and raises an event each
 * time either one is assigned. The CA certificate comes from secure storage, keyed by the
 * controller host. If storage has none and the caller allows it, it is fetched from the
 * controller; a next CA certificate can also be fetched and stored. The VPN certificate is reused
 * from storage unless a forced update is requested. Otherwise a new key pair is generated, the
 * controller signs its public key, and the combined certificate is stored. The claims token
 * supplies the distinguished name used in logs and storage names.
 */
using Shared.Ssl.Exceptions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;

    private ISecureStorage _secureStorage;
    private ITokenProvider _tokenProvider;
    private ISslProvider _sslProvider;
    private string? _caCertificate;
    private string? _vpnCertificate;

    public string? CaCertificate
    {
        get => _caCertificate;
        // Every assignment raises OnCaCertificateUpdated, including null or an unchanged value,
        // because there is no comparison with the old value.
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// When set to VpnCert, the next RetrieveVpnCertificate ignores the stored certificate and
    /// renews it. A successful renewal sets it back to NoUpdate.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public string? VpnCertificate
    {
        get => _vpnCertificate;
        // Only this class can assign it, through retrieval and CleanLoginTokens, and each
        // assignment raises OnVpnCertificateUpdated.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Builds a new SslProvider for key generation and certificate assembly.
    /// </summary>
    public CertificateProvider(
        ISecureStorage secureStorage,
        ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    /// <summary>
    /// Returns null when the certificate came from storage and the fetched value otherwise, so a
    /// non-null result means the controller supplied it. CaCertificate is assigned in both cases.
    /// With throwIfNotStoredInSystem, a storage miss throws CertificateInvalidException instead of
    /// contacting the controller, and the flag is also passed to the storage lookup.
    /// </summary>
    public string? RetrieveCaCertificate(
        ControllerUrl controllerUrl,
        ICaCertificateFetcher fetcher, 
        ISecureStorage storage,
        bool throwIfNotStoredInSystem)
    {
        var caCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(caCertificate))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = caCertificate;
            return null;
        }

        if (throwIfNotStoredInSystem)
        {
            Log.Warn($"No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info($"No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    /// <summary>
    /// An HTTP not-found from the fetcher means no next CA certificate exists, and it is only
    /// logged. Any other exception reaches the caller.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info($"Checking next CA certificate.");
            var nextCaCertificate = fetcher.GetNextCaCertificate();
            Log.Info($"Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }
        catch (Http.Exceptions.HttpNotFoundException)
        {
            Log.Info($"No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Clears only the in-memory VPN certificate. Secure storage is not touched here.
    /// </summary>
    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    /// <summary>
    /// With no SPA key on the site, the returned config keeps its defaults. Otherwise the name
    /// falls back to the site Id when no key name is given.
    /// </summary>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spa = new SpaConfig();
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spa.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spa.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spa;
    }

    /// <summary>
    /// Returns true when a certificate was taken from storage or newly signed, and false when
    /// signing fails. A claims token must be present, because its distinguished name is read before
    /// anything else.
    /// </summary>
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
        var cert = storage.FetchClientCertificate(storageName);

        if (!string.IsNullOrEmpty(cert) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = cert;
            Log.Info(
                $"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        Log.Info(VpnCertificate == null
            ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
            : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");

        var keyPair = _sslProvider.GenerateKeyPair();
        Log.Info(
            $"A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        // Only the public key goes to the controller. The key pair is kept and combined with the
        // signed reply by CreateCertificate below.
        if (!SignVpnCertificate(keyPair.PublicKey, out var vpnCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // On failure the property falls back to whatever storage returned, which may be empty.
            VpnCertificate = cert;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(vpnCertificate);
        // Clears the forced-update request so later calls accept the certificate stored below.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        Log.Info($"VPN certificate retrieved for {distinguishedName}.");
        VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCertificate);
        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        return true;
    }

    /// <summary>
    /// A null reply from the fetcher counts as a signing failure.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate != null;
    }

    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token no storage name can be built, so nothing is removed.
        if (_tokenProvider.ClaimsToken == null)
            return;

        var storageName = ControllerCertificate.CreateCertificateStorageName(
            controllerUrl,
            _tokenProvider.ClaimsToken!.Info.DistinguishedName);
        _secureStorage.RemoveClientCertificate(storageName);
    }
}
