/*
 * Logs in with typed or remembered credentials. HandleInputAsync picks the source, puts the
 * credentials on the provider and runs the base login. A success or an on-boarding demand stores
 * or removes the credentials according to remember-me or the forced keep-signed-in setting. A
 * failure leaves storage alone and asks again with the error. An on-boarding demand also creates
 * the OTP seed and finishes in OnBoardingOtp.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Login with user name and password at the controller. Remember-me keeps the credentials in the
/// secure storage under the profile, and a later login may use them instead of what was typed.
/// </summary>
public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
{
    private readonly CredentialProvider _provider;
    private readonly ISecureStorage _secureStorage;
    private readonly string _profileId;

    public ConnectCredentialsLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
        LoginData loginData, CredentialProvider provider, ISecureStorage secureStorage, string profileId)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
        _provider = provider;
        _secureStorage = secureStorage;
        _profileId = profileId;
    }

    /// <summary>
    /// Without the user only with remembered credentials.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        return allowAutoLogin && _secureStorage.HasCredentials(_profileId);
    }

    protected override Task DefaultActionDataAsync(CredentialsLoginAction action)
    {
        // Remember-me and using the stored credentials both start checked exactly when credentials
        // are stored. A user name already on the action is kept.
        var stored = _secureStorage.HasCredentials(_profileId);
        action.Username ??= _provider.Credentials?.Username;
        action.UseStoredCredentials = stored;
        action.RememberMe = stored;
        return Task.CompletedTask;
    }

    protected override Task HandleCancelAsync(CredentialsLoginAction action)
    {
        // A password login has nothing running that a cancel could stop; the login is shown again.
        return RequestNewInputAsync(action);
    }

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        // Stored credentials are used when that option is on and either auto-login is running or
        // no password was typed. Example: with UseStoredCredentials true and a password typed, the
        // typed pair is used; with the password empty, the stored pair is used.
        var credentials = action.UseStoredCredentials && (AutoLoginOngoing || action.Password == null || action.Password.Length == 0)
            ? StoredCredentials()
            : new Credentials(action.Username, action.Password?.ToUnsecureString());
        // Covers both an empty store and empty typed values; in either case nothing is sent.
        if (credentials == null || credentials.IsNullOrEmpty())
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidPassword);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        _provider.Credentials = credentials;
        try
        {
            await LoginAsync().ConfigureAwait(false);
        }
        catch (OnBoardingOtpException)
        {
            Log.Info("The controller asks this device for a second factor.");
            // Stored before the seed is requested, so the remember-me choice holds even if the
            // second factor fails.
            RememberCredentials(action, credentials);
            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                // If the seed cannot be initialized, the handler stays on the password step and
                // shows the controller's message.
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }

            return;
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Password login aborted due to collective failover.");
            return;
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"Password login failed: {e.Message}");
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // Only a successful login or an on-boarding demand touches storage; a failed login leaves
        // it as it was.
        RememberCredentials(action, credentials);
        await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
    }

    /// <summary>
    /// Remembers the credentials when the user (or the controller) wants to stay signed in, and
    /// forgets them otherwise.
    /// </summary>
    private void RememberCredentials(CredentialsLoginAction action, Credentials credentials)
    {
        // A forced value from the login data overrides the user's remember-me choice. When it is
        // null, the user's choice counts.
        if (LoginData.ForceKeepMeSignedIn ?? action.RememberMe)
        {
            _secureStorage.StoreCredentials(credentials, _profileId);
        }
        else
        {
            _secureStorage.RemoveCredentials(_profileId);
        }
    }

    private Credentials? StoredCredentials()
    {
        var stored = _secureStorage.FetchCredentials(_profileId);
        // A stored entry that is empty counts as no stored credentials.
        return stored == null || stored.IsNullOrEmpty() ? null : stored;
    }
}
