/*
 * Turns a chosen certificate into a signed login. The certificate's signer fetches its DER form
 * and signs it, using a PIN from the user or the cache when the key needs one. The certificate and
 * signature are then handed to the provider before the base login runs. Every problem sets an
 * error or the PIN prompt on the action and asks for input again, so HandleInputAsync is
 * re-entered once per user answer. Success finishes in LoggingIn; an on-boarding demand creates an
 * OTP seed and finishes in OnBoardingOtp.
 */
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using CertificateIdentityProvider = Shared.Client.Logic.IdentityProviders.CertificateProvider;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Login with one of the user's certificates. The certificate's key signs the certificate for the
/// controller; a key that needs a PIN asks the user for it first (and the PIN may be cached), a
/// refused PIN is asked again, and a cancelled PIN goes back to the choice of certificate.
/// </summary>
public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
{
    private readonly CertificateIdentityProvider _provider;
    private readonly ISecureStorage _secureStorage;

    public ConnectCertificateLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
        LoginData loginData, CertificateIdentityProvider provider, ISecureStorage secureStorage)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
        _provider = provider;
        _secureStorage = secureStorage;
    }

    /// <summary>
    /// Never logs in without the user, because a certificate has to be picked.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override Task DefaultActionDataAsync(CertificateLoginAction action)
    {
        // Whenever the action is set up, the certificate list is read fresh and the PIN prompt
        // starts hidden.
        action.Certificates = _secureStorage.FetchAuthenticationCertificates();
        action.UsePinCaching = AppSettings.PinCaching;
        action.ShowPinUi = false;
        return Task.CompletedTask;
    }

    protected override Task HandleCancelAsync(CertificateLoginAction action)
    {
        action.ShowPinUi = false;
        // Drops the typed PIN so it is not reused when the user picks again.
        action.Pin = null;
        return RequestNewInputAsync(action);
    }

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
    }

    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        if (action.Refresh)
        {
            action.Refresh = false;
            // After the reload, the certificate selected before it is selected again by its Id.
            var selected = action.SelectedCertificate?.Id;
            action.Certificates = _secureStorage.FetchAuthenticationCertificates();
            action.SetCertificateThumbprint(selected);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        if (action.CancelPinUi)
        {
            // The user closed the PIN prompt, so go back to the certificate choice without
            // signing.
            action.CancelPinUi = false;
            action.ShowPinUi = false;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        var certificate = action.SelectedCertificate;
        if (certificate == null)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        if (action.CleanPin)
        {
            // CleanPin is a one-shot flag: it is cleared and acted on in the same pass.
            action.CleanPin = false;
            certificate.RemoveCertificatePin();
        }

        var der = certificate.Signer.FetchSecureCertificateDer(certificate);
        if (der == null)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        byte[]? signature;
        // A typed PIN wins over a cached one, and the cache is read only when PIN caching is on.
        // Example: Pin is null, caching is on and the cache holds a PIN; that PIN is used and is
        // not stored again below.
        var pin = action.Pin ?? (action.UsePinCaching ? certificate.Signer.FetchCertificatePin(certificate.Id) : null);
        // With no PIN and a smart card that requires one, the prompt is shown instead of trying to
        // sign.
        if (pin == null && certificate.Signer.GetSmartCardProperties(certificate).PinRequired)
        {
            action.ShowPinUi = true;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        if (pin != null)
        {
            try
            {
                signature = certificate.Signer.SignSecureCertificateDataUsingPin(certificate, der, pin);
            }
            catch (CryptographicException e)
            {
                Log.Info($"The certificate's key refused the PIN: {e.Message}");
                // The refused PIN is removed from the cache so it is not tried again, and the
                // prompt comes back.
                certificate.Signer.RemoveCertificatePin(certificate.Id!);
                action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
                action.Pin = null;
                action.ShowPinUi = true;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // A PIN that came from the cache is there already.
            if (action.UsePinCaching && action.Pin != null)
            {
                certificate.Signer.StoreCertificatePin(certificate.Id!, pin);
            }
        }
        else
        {
            // Even without a PIN, signing may reveal that one is needed; requiresPin reports that.
            signature = certificate.Signer.SignSecureCertificateData(certificate, der, out var requiresPin);
            if (requiresPin)
            {
                Log.Info("The certificate's key needs its PIN.");
                action.ShowPinUi = true;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }
        }

        action.ShowPinUi = false;
        // Only at this point does the provider get the certificate and signature that LoginAsync
        // sends.
        _provider.SecureCertificate = certificate;
        _provider.Signature = signature;
        try
        {
            await LoginAsync().ConfigureAwait(false);
        }
        catch (OnBoardingOtpException)
        {
            // The controller wants a second factor, so the seed is created now and the on-boarding
            // handler takes over.
            LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
            await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
            return;
        }
        catch (CollectiveFailoverPendingException)
        {
            // A collective failover has taken over, so nothing is finished and no input is
            // requested.
            return;
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"Certificate login failed: {e.Message}");
            action.ErrorMessage = e.ErrorMessage;
            // The PIN is dropped after a failed login, so the next attempt prompts again or reads
            // the cache.
            action.Pin = null;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
    }
}
