/*
 * Contract for the certificates of one session. It holds the controller CA certificate and the VPN
 * client certificate and raises an event when either one changes. It gets them through fetchers
 * and secure storage that the caller passes in on each call rather than any the provider holds. It
 * also clears login tokens, removes a client certificate per controller and derives SPA settings
 * from an entitlement token.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds the controller CA certificate and the VPN client certificate of a session.
/// </summary>
public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    string? CaCertificate { get; set; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    string? VpnCertificate { get; }

    string? RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage,
        bool throwIfNotStoredInSystem);

    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

    void CleanLoginTokens();

    SpaConfig GetSpa(EntitlementToken entitlementToken);

    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    void RemoveClientCertificate(ControllerUrl controllerUrl);
}
