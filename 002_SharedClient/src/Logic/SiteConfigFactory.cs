using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic;

/// <summary>
/// The configuration deployed to the VPN driver: a site for each entitlement token, with the
/// session's VPN certificate and CA.
/// </summary>
public static class SiteConfigFactory
{
    /// <summary>
    /// Null while there is nothing to deploy: no entitlement token or no VPN certificate yet.
    /// </summary>
    public static SiteConfig? Create(AuthorizationData? authorizationData, ICertificateProvider certificateProvider)
    {
        if (authorizationData == null || authorizationData.Tokens.Count == 0 || string.IsNullOrEmpty(certificateProvider.VpnCertificate))
        {
            return null;
        }

        return new SiteConfig
        {
            Sites = authorizationData.Tokens.Select(token =>
            {
                var spa = certificateProvider.GetSpa(token);
                return SiteParser.CreateSite(token, new SpaConfigWithMode { Name = spa.Name, Key = spa.Key });
            }).ToList(),
            ClientCertificateP12 = certificateProvider.VpnCertificate,
            CaCert = certificateProvider.CaCertificate,
        };
    }
}
