/*
 * Declares the controller operations the login flow relies on, in addition to the CA certificate
 * fetch it inherits. Initialize gives the implementation the controller URL and CA certificate.
 * The other members look up providers, refresh claims, entitlement and VPN credentials, rotate the
 * CA certificate and run the on-boarding second factor.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller calls the login flow makes.
/// </summary>
public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }

    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    ProviderNameObject FetchIdentityProviderByName(string name);

    bool MigrateNextCaCertificate();

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    Task<AuthorizationData> UpdateEntitlementTokensAsync();

    bool UpdateVpnCertificate();

    /// <summary>
    /// isCanceled is a callback that the implementation can poll. ConnectOnBoardingOtpLoginHandler
    /// passes one that turns true once the user cancels.
    /// </summary>
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

    void CleanUp();
}
