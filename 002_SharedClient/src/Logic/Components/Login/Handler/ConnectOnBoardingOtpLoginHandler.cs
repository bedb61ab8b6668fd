/*
 * Runs the on-boarding second factor. DefaultActionDataAsync fills the action according to the
 * seed type in LoginData. HandleInputAsync checks the input and sends it to the controller with a
 * callback that reads the cancel flag. A cancel sets that flag and finishes back to the login, so
 * an answer arriving afterwards is dropped. If the first login has expired, the handler returns to
 * the login with an error; other failures keep this step open with the message.
 */
using Shared.FIDO2;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// The second factor a new device passes before its first login: a code from the authenticator
/// the seed's secret set up, or the approval of a push. A failed code leaves the step shown with
/// the error; a cancel goes back to the login.
/// </summary>
public class ConnectOnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    private readonly Fido2Handler? _fido2Handler;
    /// <summary>
    /// Set by a cancel and read by the callback the controller polls, and again after the call
    /// returns. It is reset whenever the action is set up.
    /// </summary>
    private bool _cancelled;

    /// <param name="fido2Handler">Null in modes that cannot use a security key.</param>
    public ConnectOnBoardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
        LoginData loginData, Fido2Handler? fido2Handler)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
        _fido2Handler = fido2Handler;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
    {
        _cancelled = false;
        action.Otp = null;
        // Any other seed type leaves the action's fields as they were, apart from the cleared
        // code.
        switch (LoginData.OnBoardingOtpSeed)
        {
            case SecretOtp secret:
                action.Secret = secret.Secret;
                action.Barcode = secret.Barcode;
                action.Push = false;
                break;
            case PushOtp:
                action.Push = true;
                break;
            case RadiusChallenge challenge:
                action.Message = challenge.ResponseMessage;
                break;
        }

        return Task.CompletedTask;
    }

    protected override Task HandleCancelAsync(OnBoardingOtpAction action)
    {
        _cancelled = true;
        action.WaitingPush = false;
        return FinishAsync(LoginState.Login);
    }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // A FIDO2 seed needs an authenticator present, and this check also fails when no FIDO2
        // handler was given.
        if (LoginData.OnBoardingOtpSeed is FIDO2Otp && _fido2Handler?.IsAuthenticatorPresent() != true)
        {
            action.ErrorMessage = new ErrorMessage(Resources.DisplayMessages.Fido2NoAuthenticator);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // A code is required only for typed-code seeds. Push and FIDO2 send an empty string
        // instead.
        if (!action.Push && LoginData.OnBoardingOtpSeed is not FIDO2Otp && string.IsNullOrWhiteSpace(action.Otp))
        {
            action.ErrorMessage = new ErrorMessage(Resources.DisplayMessages.InvalidOtp);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // Shows the push wait state while the controller call runs.
        action.WaitingPush = action.Push;
        try
        {
            // Example: a typed " 123456 " is sent as "123456", while a push sends an empty string.
            await LoginWithOnBoardingOtpAsync(action.Push ? "" : action.Otp?.Trim() ?? "", () => _cancelled).ConfigureAwait(false);
        }
        catch (OnBoardingLoginException)
        {
            // The first authentication expired while the second factor was pending.
            action.WaitingPush = false;
            await FinishAsync(new LoginHandlerResult(LoginState.Login, new ErrorMessage(Resources.DisplayMessages.LoginFailed))).ConfigureAwait(false);
            return;
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"Second factor failed: {e.Message}");
            action.WaitingPush = false;
            action.ErrorMessage = e.ErrorMessage;
            action.Otp = null;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        action.WaitingPush = false;
        // A cancel during the wait has already finished back to the login, so finishing again is
        // skipped.
        if (_cancelled)
        {
            return;
        }

        await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
    }
}
