/*
 * Declares what a login handler needs from the controller. It sets up a profile's controller from
 * its URL, CA fingerprint and provider name, then logs in with credentials, a certificate or an
 * on-boarding second factor. It also reports DNS and initialization state, and the implementation
 * must be disposed.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// Sets up a controller profile and logs in to it.
/// </summary>
public interface IControllerLoginApi : IDisposable
{
    event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

    /// <summary>
    /// Returns the identity provider, plus a certificate and its fingerprint, through out
    /// parameters instead of a result object.
    /// </summary>
    void InitializeController(ControllerUrl controllerUrl, string caFingerprint,
        string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider,
        out string newCertificate, out string newCertificateFingerprint);

    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

    Task<ProviderNameObject> GetProviderDetailsAsync(string providerName);

    IOtpSeed InitializeOnBoardingOtpSeed();

    Task<bool> IsDnsResponsive();

    bool IsControllerInitialized();

    void CleanUp();
}
