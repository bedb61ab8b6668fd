using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session of one profile. Until it is logged in it runs the login of the profile's identity
/// provider with the user, in the background; once logged in, the controller logic keeps its
/// tokens fresh on every tick. Logging out ends the login at the controller and starts the
/// login anew.
/// </summary>
public class SessionLogic : ISessionLogic
{
    private readonly SessionParts _parts;
    private readonly Func<LoginData, ILoginHandler> _createLoginHandler;
    private readonly ISecureStorage _secureStorage;
    private readonly object _lock = new();
    private Task? _loginTask;
    private Task _logoutTask = Task.CompletedTask;
    private ILoginHandler? _loginHandler;
    private ErrorMessage? _loginError;
    private ErrorMessage? _logoutError;
    private ControllerLogic? _controllerLogic;
    private Sites.SitesLogic? _sitesLogic;
    private bool _controllerInitialized;
    private bool _loggedIn;
    private bool _loggedOut;
    private bool _autoLoginAllowed;
    private bool _disposed;

    public SessionLogic(Profile profile, SessionParts parts, ISecureStorage secureStorage,
        Func<LoginData, ILoginHandler> createLoginHandler)
    {
        Profile = profile;
        _parts = parts;
        _secureStorage = secureStorage;
        _createLoginHandler = createLoginHandler;
        ActionCenter = parts.ActionCenter;
        parts.ActionCenter.AppShortcutStore.ClientApps = () => _sitesLogic?.ClientApps ?? [];
        parts.TokenProvider.OnTokenIdUpdated += HandleTokenIdUpdated;
    }

    public Profile Profile { get; }

    public DateTimeOffset UnavailableAt { get; set; } = DateTimeOffset.MinValue;

    /// <summary>
    /// Logged in without sites connected until the VPN driver reports them.
    /// </summary>
    public ConnectionStatus ConnectionStatus
    {
        get
        {
            if (!_loggedIn)
            {
                return ConnectionStatus.Idle;
            }

            var sites = _sitesLogic?.SiteDetails ?? [];
            var connected = sites.Count(site => site.Connected);
            return connected == 0 ? ConnectionStatus.ConnectedNone
                : connected == sites.Count ? ConnectionStatus.ConnectedAll : ConnectionStatus.ConnectedSome;
        }
    }

    public IReadOnlyList<SiteDetails> SiteDetails => _sitesLogic?.SiteDetails ?? [];

    public bool IsSuspended { get; private set; }

    public IActionCenter? ActionCenter { get; }

    public SessionDetailsHandler SessionDetailsHandler { get; } = new();

    public ControllerDefinedClientSettings? ClientSettings { get; } = new();

    public string? HelpUrl => _parts.TokenProvider.AuthorizationData?.HelpUrl;

    /// <summary>
    /// The login runs until it is done; when it is, the controller logic takes over. A login that
    /// ended without success (a cancel, a failed initialization) starts again on the next tick.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        // The sites run while suspended too: they take the deployment down, and the device
        // network watch resumes the session when it leaves a trusted network.
        if (_sitesLogic != null && !_disposed)
        {
            await _sitesLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        if (IsSuspended || _disposed)
        {
            return;
        }

        if (_loggedIn)
        {
            if (_controllerLogic != null)
            {
                await _controllerLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            }

            return;
        }

        lock (_lock)
        {
            if (_loginTask == null || _loginTask.IsCompleted)
            {
                _loginTask = Task.Run(RunLoginAsync);
            }
        }
    }

    public Task SuspendAsync(bool logout)
    {
        if (logout)
        {
            Logout(false, null);
        }

        IsSuspended = true;
        _parts.SiteStatusProvider.Suspended = true;
        return Task.CompletedTask;
    }

    public void Resume()
    {
        IsSuspended = false;
        _parts.SiteStatusProvider.Suspended = false;
    }

    /// <summary>
    /// Ends the login at the controller (in the background, capped as the controller logic caps
    /// it), forgets the tokens and, when asked, the remembered credentials; the login is then
    /// shown again with the error, if any.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage)
    {
        Log.Info($"Logging out of {Profile.ToLogString()}.");
        var controllerLogic = _controllerLogic;
        _controllerLogic = null;
        _sitesLogic?.Dispose();
        _sitesLogic = null;
        _loggedIn = false;
        _controllerInitialized = false;
        _logoutError = errorMessage;
        // After a logout the user logs in again; remembered credentials are only offered.
        _loggedOut = true;
        if (removeCredentials)
        {
            _secureStorage.RemoveCredentials(Profile.ExtractedId);
        }

        Profile.IdentityProvider.DiscardToken(removeCredentials);
        SessionDetailsHandler.SessionDetails.Sites = [];
        SessionDetailsHandler.WebStatusUpdated();
        _logoutTask = LogoutAtControllerAsync(controllerLogic);
    }

    /// <summary>
    /// The UI is ready: a login begun before it without the automatic login ends when the UI now
    /// allows that, and the next tick begins one that tries it.
    /// </summary>
    public void Ready()
    {
        IAsyncDisposable? handler;
        lock (_lock)
        {
            handler = _autoLoginAllowed || _loggedIn || _loggedOut || _disposed ? null : _loginHandler as IAsyncDisposable;
        }

        if (handler != null && _parts.ShouldAutoLogin())
        {
            _ = handler.DisposeAsync().AsTask();
        }
    }

    public bool IsLicenseExpiredErrorMessage() => _loginError?.Message == DisplayMessages.LicenseError;

    public void ClearLoginErrorMessage()
    {
        _loginError = null;
        foreach (var action in ActionCenter?.GetPendingConsumerActions().OfType<ILoginAction>() ?? [])
        {
            action.ErrorMessage = null;
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        UnavailableAt = DateTimeOffset.MinValue;
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
        SessionDetailsHandler.WebStatusUpdated();
    }

    /// <summary>
    /// The configuration is offered to the user; answering it applies it and takes the offer away.
    /// </summary>
    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        await _parts.UserActionLifeCycleLogic.RemoveRequestsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false);
        _parts.UserActionLifeCycleLogic.RequestNewInput(new ProfileConfigurationUpdateAction(async () =>
        {
            await _parts.UserActionLifeCycleLogic.RemoveRequestsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false);
            await applyProfileConfiguration().ConfigureAwait(false);
        }));
    }

    public Task AbortPendingUserActionsAsync(Type actionType)
    {
        return _parts.UserActionLifeCycleLogic.RemoveRequestsAsync(actionType);
    }

    public void LogExtraInfo(string directory)
    {
        var info = $"Profile: {Profile.ToLogString()}{Environment.NewLine}" +
                   $"Connection status: {ConnectionStatus}{Environment.NewLine}" +
                   $"Claims token: {_parts.TokenProvider.ClaimsToken?.Info}{Environment.NewLine}" +
                   $"Sites: {string.Join(", ", SessionDetailsHandler.SessionDetails.Sites)}{Environment.NewLine}";
        File.WriteAllText(Path.Combine(directory, $"session-{Profile.Name}.txt"), info);
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        if (_loginHandler is IAsyncDisposable disposable)
        {
            await disposable.DisposeAsync().ConfigureAwait(false);
        }

        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            _sitesLogic.Dispose();
            // The process may end next: the driver link (the proxy client's device, which restores
            // the system's proxy settings) is closed first, for a while at most.
            await Task.WhenAny(_sitesLogic.Closed, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
        }

        _parts.ControllerLoginApi.Dispose();
    }

    /// <summary>
    /// One login from start to end: the controller link, then the handler's rounds until it logs
    /// in, goes to the second factor, or ends.
    /// </summary>
    private async Task RunLoginAsync()
    {
        try
        {
            await _logoutTask.ConfigureAwait(false);
            if (!InitializeController())
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                return;
            }

            var loginData = new LoginData(Profile.IdentityProvider, Profile.ControllerUrl);
            var handler = _createLoginHandler(loginData);
            lock (_lock)
            {
                _loginHandler = handler;
                _autoLoginAllowed = _parts.ShouldAutoLogin() && !_loggedOut;
            }

            var (loggedIn, result) = await handler.AutoLoginAsync(_autoLoginAllowed).ConfigureAwait(false);
            if (!loggedIn)
            {
                result = _loginError != null || _logoutError != null
                    ? await handler.StartAsync(_loginError ?? new ErrorMessage(""), _logoutError).ConfigureAwait(false)
                    : await handler.StartAsync().ConfigureAwait(false);
            }

            while (!_disposed && result != null)
            {
                switch (result.LoginState)
                {
                    case LoginState.NeedsProcessing:
                        result = await handler.ProcessAsync().ConfigureAwait(false);
                        break;
                    case LoginState.LoggingIn:
                        await OnLoggedInAsync(loginData).ConfigureAwait(false);
                        return;
                    case LoginState.OnBoardingOtp:
                        handler = _parts.CreateOnBoardingHandler(loginData);
                        _loginHandler = handler;
                        result = await handler.StartAsync().ConfigureAwait(false);
                        break;
                    case LoginState.Setup when handler is IAsyncDisposable disposable:
                        // Ended by Ready, perhaps before its form was shown: the form goes as well.
                        await disposable.DisposeAsync().ConfigureAwait(false);
                        return;
                    default:
                        _loginError = result.ErrorMessage;
                        return;
                }
            }
        }
        catch (Exception e)
        {
            Log.Error($"Login of {Profile.ToLogString()} failed: {e}");
        }
    }

    /// <summary>
    /// Connects the controller login API with the CA stored for the profile's host; an error is
    /// shown with the login.
    /// </summary>
    private bool InitializeController()
    {
        if (_controllerInitialized)
        {
            return true;
        }

        try
        {
            _parts.ControllerLoginApi.InitializeController(Profile.ControllerUrl, Profile.CaFingerprint,
                Profile.IdentityProvider.Name, null, out _, out _, out _);
            _controllerInitialized = true;
            _loginError = null;
            return true;
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"Controller of {Profile.ToLogString()} cannot be reached: {e.Message}");
            _loginError = e.ErrorMessage;
            return false;
        }
    }

    /// <summary>
    /// A gateway tells how long a token still lives: no time left expires it, some time left asks
    /// for it to be renewed. The claims token is told by its id, any other id is an entitlement.
    /// </summary>
    private void HandleTokenIdUpdated(string tokenId, int timeLeft)
    {
        var validity = timeLeft <= 0 ? TokenValidity.Expired : TokenValidity.Renew;
        var tokenProvider = _parts.TokenProvider;
        if (tokenProvider.ClaimsToken?.Info.TokenId == tokenId)
        {
            Log.Info($"Claims token {tokenId}: {timeLeft} s left.");
            tokenProvider.ClaimsTokenValidity = validity;
        }
        else if (tokenProvider.AuthorizationData?.Tokens.Any(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            Log.Info($"Entitlement token {tokenId}: {timeLeft} s left.");
            tokenProvider.EntitlementTokensValidity = validity;
        }
    }

    private async Task OnLoggedInAsync(LoginData loginData)
    {
        Log.Info($"Logged in to {Profile.ToLogString()}.");
        _loginHandler = null;
        _loginError = null;
        _logoutError = null;
        UnavailableAt = DateTimeOffset.MinValue;
        _controllerLogic = _parts.CreateControllerLogic(Profile, Logout);
        _sitesLogic = _parts.CreateSitesLogic?.Invoke(Profile);
        if (_sitesLogic != null)
        {
            _sitesLogic.OnSuspendAsync += () => SuspendAsync(false);
            _sitesLogic.OnResume += Resume;
            _sitesLogic.OnSiteDetailsUpdated += _parts.SendCurrentState;
        }
        SessionDetailsHandler.SessionDetails.Sites =
            _parts.TokenProvider.AuthorizationData?.Tokens.Select(token => token.SiteInfo.Name).ToList() ?? [];
        _loggedIn = true;
        foreach (var consumable in loginData.Consumables)
        {
            await _parts.UserActionLifeCycleLogic.ConsumeAsync(consumable).ConfigureAwait(false);
        }

        SessionDetailsHandler.WebStatusUpdated();
        _parts.SendCurrentState();
    }

    private async Task LogoutAtControllerAsync(ControllerLogic? controllerLogic)
    {
        if (controllerLogic != null)
        {
            await controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        _parts.TokenProvider.ClaimsToken = null;
        _parts.TokenProvider.AuthorizationData = null;
        _parts.TokenProvider.AuthenticationData = null;
        _parts.CertificateProvider.CleanLoginTokens();
        _parts.SendCurrentState();
    }
}
