/*
 * Drives the PLAP login flow on top of a StatusProvider and reports progress as LoginContract
 * values. The constructor subscribes to pending-action and setup-result events. Each action update
 * caches the first login action and then does one of four things: holds it for a credential login,
 * holds it as an onboarding action awaiting a PIN, records its errors, or answers it
 * automatically. LoginAsync and OnboardAsync submit those held actions. The flags _loginOnGoing
 * and _onboarding and the field _lastError, reset by CleanState, decide which status
 * GetPlapLoginContract reports.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Exceptions;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Utility;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.RpcService;

public class PlapLoginHandler : ServiceConfigHandler, IDisposable
{
    /// <summary>
    /// Most recent failure, from a setup result, an action's errors or an unsupported provider.
    /// Unless the service is fully connected, it turns the reported status into an error, and its
    /// message fills LoginContract.Error.
    /// </summary>
    private ServiceError<ErrorCode> _lastError;
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configurationManager;
    private bool _stopRunning;
    /// <summary>
    /// True from a submission until a logout, an error or CleanState. While it is set, with no
    /// error and no full connection, the status reads Waiting.
    /// </summary>
    private bool _loginOnGoing;
    /// <summary>
    /// Set once a PIN has been submitted, which stops GetPlapLoginContract from returning the
    /// onboarding contract.
    /// </summary>
    private bool _onboarding;
    /// <summary>
    /// Last non-null login action seen. CleanState leaves it in place, so it survives reloads until
    /// InitializeAsync drops it after issuing a logout.
    /// </summary>
    private ILoginAction _loginAction;
    private OnBoardingOtpAction _onboardingAction;

    protected override string GetError()
    {
        return SetupError;
    }

    public override bool Suspended
    {
        get { return false; }
    }

    private string SetupError { get; set; }

    private ILoginAction PendingLoginAction
    {
        get { return _statusProvider.GetPendingConsumerActions().FindFirstLoginAction(); }
    }

    public PlapLoginHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager) : base(statusProvider)
    {
        this._statusProvider = statusProvider;
        this._configurationManager = configurationManager;
        statusProvider.OnPendingConsumerActionsUpdatedAsync += ConsumerActionsUpdatedAsync;
        statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
    }

    public void Dispose()
    {
        _stopRunning = true;
        _statusProvider.OnPendingConsumerActionsUpdatedAsync -= ConsumerActionsUpdatedAsync;
        _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;
    }

    /// <summary>
    /// Resets per-attempt state but keeps _loginAction and _onboardingAction; InitializeAsync
    /// clears the onboarding action itself before calling this.
    /// </summary>
    private void CleanState()
    {
        _statusProvider.CleanState();
        _statusProvider.ProfilesControlledByAdminCollectives = new List<string>();
        SetupError = null;
        _lastError = null;
        _onboarding = false;
        _loginOnGoing = false;
    }


    private void HandleInitializeSetupResult(string errorMessage)
    {
        // A null or empty message changes nothing, so any earlier error stays recorded.
        if (string.IsNullOrEmpty(errorMessage))
        {
            return;
        }

        _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, errorMessage);
        SetupError = errorMessage;
    }

    /// <summary>
    /// Clears state and profiles, requests the setup again, then submits the cached action, falling
    /// back to the provider's pending one. With no action, a logged-in service is logged out;
    /// otherwise nothing is submitted until the provider raises a new action.
    /// </summary>
    private async Task SetConfigRenewedAsync()
    {
        CleanState();
        _statusProvider.ClearProfiles();
        _statusProvider.SetupLogic.RetrieveSetupAsync();
        ILoginAction loginAction = _loginAction ?? PendingLoginAction;
        if (loginAction == null)
        {
            if (_statusProvider.ConnectionStatus.IsLoggedIn())
            {
                Log.Debug("No action exists and service is connected, logout!");
                RequestLogout();
            }
            else
            {
                Log.Warn("No action exists, wait for service to respond with new");
            }

            return;
        }

        // Marked as ongoing before submitting, so a status read during the await already reports
        // Waiting.
        _loginOnGoing = true;

        await loginAction.SubmitWithLinksAsync(true).ConfigureAwait(false);
    }

    public override async Task ReloadAsync()
    {
        Log.Info("Reloading configuration.");
        await SetConfigRenewedAsync().ConfigureAwait(false);
    }

    public enum InitializeStatusCode
    {
        Initializing,
        Initialized,
        AlreadyLoggedIn,
        OtherUserLoggedIn
    }

    /// <summary>
    /// True only for a non-null action that is not authenticating and also implements
    /// IAuthenticationsAction; a null action fails the property pattern and gives false.
    /// </summary>
    private static bool CheckActionAuthenticating(ILoginAction loginAction)
    {
        return loginAction is { Authenticating: false } && loginAction is IAuthenticationsAction;
    }

    /// <summary>
    /// The checks run in order. A service already logged in as this user returns AlreadyLoggedIn,
    /// and an active session returns OtherUserLoggedIn, both before any state is reset. After the
    /// reset, a ready cached action gives Initialized. Otherwise stored credentials are removed,
    /// and a connected service is logged out with the cached action dropped, or a disconnected one
    /// is reloaded; Initializing is returned.
    /// </summary>
    public async Task<InitializeStatusCode> InitializeAsync(string username, string domain, string loggedInPlapUser, bool userActiveSession)
    {
        if (CheckUserAlreadyLoggedIn(username, domain, loggedInPlapUser))
        {
            Log.Info("Requested user is already logged in.");
            return InitializeStatusCode.AlreadyLoggedIn;
        }

        if (userActiveSession)
        {
            Log.Info("There is another user logged in already.");
            return InitializeStatusCode.OtherUserLoggedIn;
        }


        _onboardingAction = null;
        CleanState();

        if (CheckActionAuthenticating(_loginAction))
        {
            Log.Debug("LoginAction is in good state.");
            return InitializeStatusCode.Initialized;
        }

        _configurationManager.RemoveCredentials();
        if (RequestLogout())
        {
            Log.Warn("Service is connected but not from the requested user.");
            _loginAction = null;
        }
        else
        {
            Log.Info("Reloading service to get a login action.");
            await ReloadAsync().ConfigureAwait(false);
        }

        return InitializeStatusCode.Initializing;
    }

    /// <summary>
    /// Initialized only while the service is disconnected and a ready login action is cached.
    /// </summary>
    public InitializeStatusCode IsInitialized()
    {
        if (_statusProvider.ConnectionStatus.IsDisconnected() && CheckActionAuthenticating(_loginAction))
        {
            return InitializeStatusCode.Initialized;
        }

        return InitializeStatusCode.Initializing;
    }

    private bool CheckUserAlreadyLoggedIn(string username, string domain, string loggedInPlapUser)
    {
        var plapUser = WindowsUser.CreateUserString(username, domain);
        // Requires both a logged-in service and a culture-aware, case-insensitive match of the
        // domain-qualified name with loggedInPlapUser.
        if (_statusProvider.ConnectionStatus.IsLoggedIn() &&
            string.Equals(plapUser, loggedInPlapUser, System.StringComparison.CurrentCultureIgnoreCase))
        {
            Log.Info("Service is already logged in for user '" + plapUser + "', no need to reinitialize.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false without a ready action. Otherwise the credentials are stored with the
    /// configuration manager before SetConfigRenewedAsync submits the cached action.
    /// </summary>
    public async Task<bool> LoginAsync(Credentials credentials)
    {
        Log.Debug($"Doing login with '{credentials}'");
        if (!CheckActionAuthenticating(_loginAction))
        {
            Log.Warn("Can't login, no action exists.");
            return false;
        }

        Log.Info("Request to login for user '" + credentials.Username + "'");
        _configurationManager.StoreCredentials(credentials);
        await SetConfigRenewedAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns whether a logout was issued: false when already disconnected, true after clearing
    /// _loginOnGoing and asking the provider to log out.
    /// </summary>
    public bool RequestLogout()
    {
        if (_statusProvider.ConnectionStatus.IsDisconnected())
        {
            return false;
        }

        Log.Info("Logging out PLAP service.");
        _loginOnGoing = false;
        _statusProvider.Logout(true);
        return true;
    }

    protected override string GetConnectionStatus()
    {
        switch (_statusProvider.ConnectionStatus)
        {
            case ConnectionStatus.ConnectedSome:
                return "Connected to some gateways but not all.";
            case ConnectionStatus.ConnectedNone:
                return "Connected to 0 gateways.";
            default:
                return _statusProvider.ConnectionStatus.ToString();
        }
    }

    public LoginContract GetPlapLoginContract()
    {
        LoginContract backendLogin;

        // The onboarding contract is returned only for a non-push onboarding action before a PIN
        // is submitted; once OnboardAsync sets _onboarding, normal status reporting resumes.
        if (_onboardingAction is { Push: false } && !_onboarding)
        {
            backendLogin = GetOnboardingLoginContract();
        }
        else
        {
            backendLogin = GetLoginContract();
        }

        Log.Debug("Current login status '" + backendLogin.Status + "'");
        // A period is appended to any error message, so "Unsupported provider" becomes
        // "Unsupported provider."; without an error the field is null, on either branch.
        backendLogin.Error = _lastError?.ErrorMessage != null ? _lastError?.ErrorMessage + "." : null;

        return backendLogin;
    }

    private LoginContract GetOnboardingLoginContract()
    {
        Log.Debug("OnboardingAction found");
        LoginContract backendLogin = new LoginContract
        {
            Status = LoginState.OnboardingRequired.ToString(),
            OnboardingSecret = _onboardingAction.Secret,
            OnboardingMessage = _onboardingAction.Message
        };
        if (!string.IsNullOrEmpty(_onboardingAction.Barcode))
        {
            backendLogin.OnboardingImage = Graphics.ConvertToBitmap(_onboardingAction.Barcode);
        }

        return backendLogin;
    }

    /// <summary>
    /// The status is picked by priority. Full connection gives Success even when an error is
    /// recorded; then a recorded error applies, then an ongoing request gives Waiting, and Stopped
    /// covers the rest. An error whose ErrorType is Success matches no case and keeps the initial
    /// Success.
    /// </summary>
    private LoginContract GetLoginContract()
    {
        LoginState status = LoginState.Success;
        string statusMessage = "";
        if (_statusProvider.ConnectionStatus == ConnectionStatus.ConnectedAll)
        {
            Log.Debug("Service is connected");
            status = LoginState.Success;
        }
        else if (_lastError != null)
        {
            switch (_lastError.ErrorType)
            {
                case ErrorCode.Generic:
                    Log.Info("There are errors '" + _lastError.ErrorMessage + "'.");
                    status = LoginState.Error;
                    break;
                case ErrorCode.Onboarding:
                    Log.Info("PLAP tried logging in using unsupported on-boarding '" + _lastError.ErrorMessage + "'");
                    status = LoginState.ErrorOnboarding;
                    break;
            }
        }
        else if (_loginOnGoing)
        {
            Log.Debug("Waiting for service to handle request!");
            status = LoginState.Waiting;
            // An onboarding push in progress shows the action's message, or the default push text
            // if there is none; otherwise the text depends on whether the service is logged in.
            if (_onboardingAction is { WaitingPush: true })
            {
                Log.Debug("Waiting for push onboarding");
                statusMessage = _onboardingAction.Message ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            }
            else
            {
                statusMessage = _statusProvider.ConnectionStatus.IsLoggedIn()
                    ? "Connecting to Evsatix SDP"
                    : "Signing into Evsatix SDP";
            }
        }
        else
        {
            Log.Error("Service stopped unexpectedly.");
            status = LoginState.Stopped;
        }

        return new LoginContract()
        {
            Status = status.ToString(),
            WaitingMessage = statusMessage,
        };
    }

    /// <summary>
    /// Returns false until an onboarding action has been received. State is cleared before the
    /// attempt is marked, so an old error cannot override the Waiting status.
    /// </summary>
    public async Task<bool> OnboardAsync(string pin)
    {
        if (_onboardingAction == null)
        {
            return false;
        }

        Log.Info("Submitting onboarding pin.");
        CleanState();
        _onboarding = true;
        _loginOnGoing = true;
        _onboardingAction.Otp = pin;
        await _onboardingAction.SubmitAsync().ConfigureAwait(false);
        return true;
    }

    private enum LoginState
    {
        Stopped,
        Waiting,
        Success,
        OnboardingRequired,
        Error,
        ErrorOnboarding
    }


    /// <summary>
    /// A null pending action returns early and keeps the previously cached one.
    /// </summary>
    private async Task ConsumerActionsUpdatedAsync()
    {
        var loginAction = PendingLoginAction;
        if (loginAction == null)
        {
            return;
        }

        Log.Debug($"Stored a loginaction '{loginAction.GetType()}' for PLAP service");
        _loginAction = loginAction;

        await HandleLoginActionAsync(loginAction).ConfigureAwait(false);
    }


    /// <summary>
    /// The order matters. An authenticating action or a disposed handler is ignored, and errors are
    /// recorded before anything else. Onboarding actions are held for OnboardAsync and ready
    /// authentication actions for LoginAsync; any other action is answered automatically.
    /// </summary>
    private async Task HandleLoginActionAsync(ILoginAction loginAction)
    {
        if (loginAction.Authenticating || _stopRunning)
        {
            Log.Trace("Service is authenticating or should be disposed");
            return;
        }

        if (loginAction.ErrorMessage.HasError())
        {
            Log.Trace("Login action contained errors");
            // All of the action's error messages are joined with single spaces into one generic
            // error.
            this._lastError = new ServiceError<ErrorCode>(ErrorCode.Generic,
                string.Join(" ", loginAction.ErrorMessage));
            _loginOnGoing = false;
            return;
        }


        if (loginAction is OnBoardingOtpAction otpAction)
        {
            Log.Debug("Got onboarding action");
            _onboardingAction = otpAction;
            return;
        }

        if (CheckActionAuthenticating(loginAction))
        {
            Log.Debug("Got authentication action");
            return;
        }

        await RespondToActionAsync(loginAction).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets the action answer itself using the configuration manager. Only the two
    /// unsupported-provider exceptions are handled: they record an error, end the ongoing attempt
    /// and cancel the action. Other exceptions reach the caller.
    /// </summary>
    private async Task RespondToActionAsync(ILoginAction loginAction)
    {
        Log.Debug("Responding to action.");

        try
        {
            await loginAction.PlapResponseAsync(_configurationManager).ConfigureAwait(false);
            return;
        }
        catch (OnboardingProviderNotSupportedException)
        {
            Log.Warn("On-boarding with two-factor authentication not supported in PLAP.");
            _lastError = new ServiceError<ErrorCode>(ErrorCode.Onboarding, "On-boarding not supported");
        }
        catch (ProviderNotSupportedException)
        {
            Log.Warn("Unsupported provider selected.");
            _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, "Unsupported provider");
        }

        _loginOnGoing = false;
        await loginAction.CancelAsync().ConfigureAwait(false);
    }

    private enum ErrorCode
    {
        Success,
        Generic,
        Onboarding
    }
}
