/*
 * Drives a SAML login for one ExternalLoginAction. Each HandleInputAsync pass may fetch the
 * provider redirect URL, then tries to log in against the controller. When that login is
 * redirected, a provider handler from the factory renews the token in a web view. When
 * RenewTokenAsync invokes the callback, _tryProviderLogin is set and the pending task completes
 * with NeedsProcessing, so the next ProcessAsync call re-enters HandleInputAsync to validate the
 * new token. _providerHandler and _tryProviderLogin carry state between passes, and CleanUpAsync
 * resets both when the base class finishes.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly SamlProvider _provider;
    /// <summary>
    /// Non-null only while a web-view login is running; together with LoginInProgress it makes the
    /// next input pass retry this handler instead of creating a new one.
    /// </summary>
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Set once the provider handler has called back, so the following pass validates the renewed
    /// token; if that validation fails with this flag set, the retry branch ends the attempt.
    /// </summary>
    private bool _tryProviderLogin;

    public ConnectSamlLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
        LoginData loginData, SamlProvider provider, ProviderHandlerFactory providerHandlerFactory)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
        _provider = provider;
        _providerHandlerFactory = providerHandlerFactory;
    }

    protected override async Task HandleCancelAsync(ExternalLoginAction action)
    {
        // activate if external login is not pending
        if (!_tryProviderLogin && action.LoginInProgress)
        {
            // Dropping the handler and the in-progress flag returns the action to idle, so the
            // next input pass starts a fresh web-view login rather than a retry.
            CleanProviderHandler();
            action.LoginInProgress = false;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    protected override Task DefaultActionDataAsync(ExternalLoginAction action)
    {
        action.Provider = _provider.Name;
        return Task.CompletedTask;
    }

    protected override Task CleanUpAsync(ExternalLoginAction action)
    {
        // Runs from the base FinishAsync; clearing _tryProviderLogin here keeps a successful
        // validation from falling into the retry branch of HandleInputAsync.
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
        return Task.CompletedTask;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // Both the caller's permission and the AutoSaml setting are required; for example,
        // allowAutoLogin true with AutoSaml false returns false.
        return allowAutoLogin && AppSettings.AutoSaml;
    }

    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
        // nothing to do
    }

    private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
    {
        // Passing authenticating as true lets the request through even while auto login suppresses
        // ordinary input requests, so the UI gets the page before the caller rethrows.
        action.AutoLoginOngoing = true;
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
    }

    protected override async Task HandleInputAsync(ExternalLoginAction action)
    {
        try
        {
            if (string.IsNullOrEmpty(_provider.Token))
            {
                // only re-fetch details if a previous login attempt was not successful
                ProviderNameObject providerNameObject = await FetchProviderDetailsAsync().ConfigureAwait(false);
                _provider.RedirectUrl = providerNameObject.RedirectUrl;
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("SAML login aborted due to collective failover during provider details fetch.");
            return;
        }
        catch (IOErrorMessageException ioErrorMessageException)
        {
            // Outside auto login this catch does not return: the error stays on the action,
            // validation below still runs, and a failed validation with no provider handler then
            // stops at the HasError check.
            action.ErrorMessage = ioErrorMessageException.ErrorMessage;
            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }
        }
        catch (ErrorMessageException errorMessageException)
        {
            action.ErrorMessage = errorMessageException.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to download additional provider details: '{ex.Message}'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // no retry in case of cases of IncorrectExternalProviderPassword or an unknown error
        if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            // catch page refresh on user login
            await RequestNewInputAsync(action).ConfigureAwait(false);
            // A live handler plus LoginInProgress means the web view for this login is still open,
            // so the existing handler is retried instead of starting a second one.
            try
            {
                ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
            }
            catch (ErrorMessageException errorMessageException)
            {
                Log.Warn($"SAML retry failed '{errorMessageException.Message}'");
                action.ErrorMessage = errorMessageException.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            return;
        }

        bool loginSuccessful;
        try
        {
            // True means FinishAsync already ran inside ValidateLoginAsync; false without an error
            // means the controller answered with a redirect and the web-view flow below takes
            // over.
            loginSuccessful = await ValidateLoginAsync(action);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("SAML login aborted due to collective failover during login validation.");
            return;
        }

        // Only the first failed attempt enters here: no handler exists yet and no callback has
        // arrived.
        if (_providerHandler == null && !loginSuccessful && !_tryProviderLogin)
        {
            // Abort if there is a login validation error
            if (action.ErrorMessage.HasError())
            {
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // Login flow needs to be handled by web-view
            action.LoginInProgress = true;

            // The handler is stored so a later pass can retry it and a cancel or cleanup can
            // dispose it.
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false);
            // The callback given to RenewTokenAsync is HandleSamlHandlerInputAsync, which moves
            // the flow into the next processing pass.
            try
            {
                // may return without an exception if auto login failed
                // for consumer login we may even be logged in already
                await _providerHandler.RenewTokenAsync(async () => await HandleSamlHandlerInputAsync(action).ConfigureAwait(false), action.LiveAppInstance, false, AutoLoginOngoing).ConfigureAwait(false);
            }
            catch (IOErrorMessageException ex)
            {
                Log.Warn($"SAML login failed '{ex.Message}'");
                // If we fail to login via auto login we need to present a pre-filled login page
                action.ErrorMessage = ex.ErrorMessage;
                // During auto login the action is re-requested as authenticating and the exception
                // is rethrown to the caller; otherwise the web-view state is reset so the user can
                // start again.
                if (AutoLoginOngoing)
                {
                    action.AutoLoginOngoing = true;
                    await RequestNewInputAsync(action, true).ConfigureAwait(false);
                    throw;
                }
                action.LoginInProgress = false;
                CleanProviderHandler();
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                action.LoginInProgress = false;
                CleanProviderHandler();
            }

            // Tell UI that loading has finished
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        else if (_tryProviderLogin)
        {
            // Handle login retry
            action.LoginInProgress = false;
            _tryProviderLogin = false;
            if (!action.ErrorMessage.HasError())
            {
                // A failed validation after the web view always ends with a message; the generic
                // one is used only when no specific error was set.
                action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
            }
            CleanProviderHandler();
            _provider.DiscardToken();
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ends the web-view phase and completes the pending task with NeedsProcessing, so the
    /// following ProcessAsync runs HandleInputAsync with _tryProviderLogin set.
    /// </summary>
    private async Task HandleSamlHandlerInputAsync(ExternalLoginAction action)
    {
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CleanProviderHandler();
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
        RequireProcessing();
    }

    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    /// <summary>
    /// Returns true only after finishing with LoggingIn or OnBoardingOtp; every failure returns
    /// false with ErrorMessage set, except a redirect, which returns false and leaves the error
    /// untouched.
    /// </summary>
    private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        try
        {
            await LoginAsync().ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return true;
        }
        catch (HttpSeeOtherException)
        {
            // A redirect is not treated as an error; returning false without a message makes
            // HandleInputAsync start the web-view handler.
            return false;
        }
        catch (OnBoardingOtpException onBoardingOtpException)
        {
            try
            {
                if (string.IsNullOrEmpty(onBoardingOtpException.Username) == false && string.IsNullOrEmpty(_provider.Username) == true)
                {
                    Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                    // In gap networks, the unique key based on which the controller provides the cookie is the username and not the token
                    // Moreover, we do not know the username exactly. To solve the issue, we populate the username from the cookie
                    _provider.Username = onBoardingOtpException.Username;
                    // The repeated login runs with Username now filled. As long as it keeps that
                    // value, a second OnBoardingOtpException fails the condition above, so this
                    // recursion goes one level deep at most.
                    return await ValidateLoginAsync(action);
                }
                // The on-boarding path finishes the handler with OnBoardingOtp and counts as a
                // successful validation.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                return true;
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
            }
        }
        catch (IOErrorMessageException ioErrorMessageException)
        {
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = ioErrorMessageException.ErrorMessage;
                // Auto login retry will leave the client in an inconsistent state if an exception is thrown
                // The client will stay in the state that login is ongoing, but no login action is requested
                action.AutoLoginOngoing = true;
                await RequestNewInputAsync(action, true).ConfigureAwait(false);
                throw;
            }
            // Outside auto login the error only goes on the action; HandleInputAsync then sees it
            // and requests new input.
            action.ErrorMessage = ioErrorMessageException.ErrorMessage;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }
        return false;
    }
}
