using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Channel implementation for message from UI to Client
/// </summary>
public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    /// <summary>
    /// ContractLogic object to execute login/profile logic
    /// </summary>
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;

    /// <summary>
    /// True if running as web site
    /// </summary>
    private readonly bool _isWeb;

    /// <summary>
    /// Handle for the Live App running logic
    /// </summary>
    private readonly Guid _liveAppInstance;

    /// <summary>
    /// Instance constructor
    /// </summary>
    /// <param name="statusProvider"></param>
    /// <param name="incomingContractLogic"></param>
    /// <param name="isWeb"></param>
    /// <param name="liveAppInstance"></param>
    public EmpowerRpcService(StatusProvider statusProvider,
                             EmpowerIncomingContractLogic incomingContractLogic,
                             bool isWeb,
                             Guid liveAppInstance)
        : base(statusProvider)
    {
        _incomingContractLogic = incomingContractLogic;
        _isWeb = isWeb;
        _liveAppInstance = liveAppInstance;
    }

    /// <summary>
    ///     UI Readiness
    /// </summary>
    /// <param name="autoLogin">
    ///     Optional boolean indicating whether auto login should attempt or not. If not specified 
    ///     the preferences set for auto login and save profile will be used
    /// </param>
    /// <param name="storedSettingsBlob">
    ///     Optional string with stored settings e.g. from a previously running client provided as input from a loading UI
    /// </param>
    /// <returns></returns>
    public async Task readyAsync(bool autoLogin = true, string storedSettingsBlob=null)
    {
        // Ready runs first, for every client type, so auto login and the stored settings are
        // applied before any web-only cleanup below.
        StatusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob});

        // Unlike the guarded calls, this branch reads the client type from the app settings rather
        // than the isWeb flag given to the constructor.
        if (StatusProvider.AppSettings.ClientType == ClientType.Web)
        {
            // On a web client, any login error left from an earlier session is cleared once the UI
            // reports ready; desktop clients keep theirs. This runs after Ready, so the clear
            // applies to the state Ready has just set up.
            await _incomingContractLogic.ContractResponseAsync(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Set named profile, test is see if a successful login with any other profile
    /// is present, set now also attempting login
    /// </summary>
    /// <param name="profile"></param>
    /// <returns></returns>
    public async Task<object> setProfileAsync(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");

        return await _incomingContractLogic.ContractResponseAsync(
            new SetProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);      
    }

    /// <summary>
    /// Remove the profile from the list of available 
    /// profiles and also remove any stored credentials
    /// </summary>
    /// <param name="profile">string name </param>
    /// <returns></returns>
    public async Task<object> removeProfileAsync(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");

        // The web guard comes after the debug log, so a refused call still leaves a log line; it
        // must come before the contract logic so that a web client cannot reach it.
        NotAllowedOnWeb();

        return await _incomingContractLogic.ContractResponseAsync(
            new RemoveProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }

    /// <summary>
    /// Set AutoStart property in order to enable or disable automatic start of riskclient on operating system startup
    /// </summary>
    /// <param name="autoStart">bool</param>
    /// <returns>SetAutoStartContract</returns>
    public async Task<object> setAutoStartAsync(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");

        NotAllowedOnWeb();

        return await _incomingContractLogic.ContractResponseAsync(
            new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart })).ConfigureAwait(false);
    }

    /// <summary>
    /// Set state for whether to automatically initiate SAML login process or not
    /// </summary>
    /// <param name="autoSaml">bool</param>
    /// <returns>SetAutoSamlContract</returns>
    public async Task<object> setAutoSamlAsync(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");

        return await _incomingContractLogic.ContractResponseAsync(
            new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml })).ConfigureAwait(false);
    }

    /// <summary>
    /// Set PIN caching state for the ECP interface
    /// </summary>
    /// <param name="pinCaching">bool</param>
    /// <returns>SetPinCachingContract</returns>
    public async Task<object> setPinCachingAsync(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");

        NotAllowedOnWeb();

        return await _incomingContractLogic.ContractResponseAsync(
            new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching })).ConfigureAwait(false);
    }

    /// <summary>
    /// Verify user approval using ECP interface
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>ApprovalUserApprovalContract</returns>
    public async Task<object> verifyUserApprovalAsync(string unused=null)
    {
        Log.Debug("VerifyUserApproval");

        return await _incomingContractLogic.ContractResponseAsync(
            new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Set URL to be used for profile
    /// </summary>
    /// <param name="url">string</param>
    /// <returns></returns>
    public async Task<object> setProvidedUrlAsync(string url)
    {
        Log.Debug($"SetProvidedUrl with '{url}'");

        NotAllowedOnWeb();

        // Uses the same logic as setMimeUrlAsync, with AutoLogin left at its default of false.
        return await _incomingContractLogic.ContractResponseAsync(
                new SetMimeUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    /// <summary>
    /// Validate URL
    /// </summary>
    /// <param name="url">string</param>
    /// <returns></returns>
    public async Task<object> validateUrlAsync(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");

        NotAllowedOnWeb();

        return await _incomingContractLogic.ContractResponseAsync(
            new ValidateUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }


    /// <summary>
    /// Set URL to be used for profile
    /// </summary>
    /// <param name="url">string</param>
    /// <param name="autoLogin">bool</param>
    /// <returns></returns>
    public async Task<object> setMimeUrlAsync(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");

        NotAllowedOnWeb();

        // The same logic as setProvidedUrlAsync, but here the caller chooses AutoLogin.
        return await _incomingContractLogic.ContractResponseAsync(
            new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Set locale to be used in communication / translations for client
    /// </summary>
    /// <param name="locale"></param>
    /// <returns></returns>
    public async Task<object> setLocaleAsync(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");

        return await _incomingContractLogic.ContractResponseAsync(
            new SetLocaleContractLogic(new SetLocaleContract { Locale = locale })).ConfigureAwait(false);
    }

    /// <summary>
    /// Begin login with credentials
    /// </summary>
    /// <param name="username">string</param>
    /// <param name="password">string</param>
    /// <param name="rememberMe">Optional - Boolean value to indicate whether credential remain stored after login, default is false</param>
    /// <param name="useStoredCredentials">Optional - Boolean valut to indicate whether login should use stored credentials and username passed from UI, default is false</param>
    /// <returns></returns>
    public async Task<object> loginCredentialsAsync(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        // Only the username is logged; keep the password, and the stored-credentials flags, out of
        // log output.
        Log.Debug($"LoginCredentials with username '{username}'");

        // The app-settings crypto key goes to the login logic with the credentials; the password
        // itself is never logged here, only the username.
        return await _incomingContractLogic.ContractResponseAsync(
            new LoginCredentialsContractLogic(new LoginCredentialsContract() {
            Username = username, 
            Password = password, 
            RememberMe = rememberMe, 
            UseStoredCredentials = useStoredCredentials }, StatusProvider.AppSettings.CryptoKey)).ConfigureAwait(false);
    }

    /// <summary>
    /// Begin login with SAML
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>LoginSamlContract</returns>
    public async Task<object> loginSamlAsync(string unused=null)
    {
        Log.Debug("LoginSaml");

        return await _incomingContractLogic.ContractResponseAsync(
            new LoginSamlContractLogic(new LoginSamlContract { LiveAppInstance = _liveAppInstance }))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Initiate a SAML external as switch user
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>LoginSamlContract</returns>
    public async Task<object> switchUserExternalAsync(string unused = null)
    {
        Log.Debug($"SwitchUserExternal");

        return await _incomingContractLogic.ContractResponseAsync(
            new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true, LiveAppInstance = _liveAppInstance }))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Start login with selected certificate
    /// </summary>
    /// <param name="thumbprint">string</param>
    /// <returns>LoginCertificateContract</returns>
    public async Task<object> loginCertificateAsync(string thumbprint)
    {
        // The thumbprint is left out of the log on purpose, as are the PINs and OTP codes in the
        // calls below.
        Log.Debug($"LoginCertificate");

        return await _incomingContractLogic.ContractResponseAsync(
            new LoginCertificateContractLogic(new LoginCertificateContract() { Thumbprint = thumbprint })).ConfigureAwait(false);
    }

    /// <summary>
    /// Continue login with selected certificate
    /// </summary>
    /// <param name="pin">string</param>
    /// <returns>LoginCertificateContract</returns>
    public async Task<object> loginCertificatePinAsync(string pin)
    {
        Log.Debug($"LoginCertificatePin");

        // The PIN step reuses the certificate contract with only Pin set, so the logic must tell
        // steps apart by which field is filled.
        return await _incomingContractLogic.ContractResponseAsync(
            new LoginCertificatePinContractLogic(new LoginCertificateContract() { Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancel login with selected certificate (PIN input)
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>LoginCertificateContract</returns>
    public async Task<object> loginCertificatePinCancelAsync(string unused=null)
    {
        Log.Debug($"LoginCertificatePinCancel");

        // Cancelling goes through the same PIN logic class as entering a PIN; CancelPin is the
        // only thing that marks it as a cancel.
        return await _incomingContractLogic.ContractResponseAsync(
            new LoginCertificatePinContractLogic(new LoginCertificateContract() { CancelPin = true })).ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh login with selected certificate (read list of certificates)
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>LoginCertificateContract</returns>
    public async Task<object> loginCertificateRefreshAsync(string unused=null)
    {
        Log.Debug($"loginCertificateRefresh");

        // Refresh uses its own logic class but the same contract, with only Refresh set.
        return await _incomingContractLogic.ContractResponseAsync(
            new LoginCertificateRefreshLogic(new LoginCertificateContract() { Refresh = true })).ConfigureAwait(false);
    }


    /// <summary>
    /// Send MFA OTP code
    /// </summary>
    /// <param name="pin">string, OTP</param>
    /// <returns>LoginMfaCodeContract</returns>
    public async Task<object> loginMfaCodeAsync(string pin)
    {
        Log.Debug($"LoginMfaCode");

        return await _incomingContractLogic.ContractResponseAsync(
            new LoginMfaCodeContractLogic(new LoginMfaCodeContract() { Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Start login to get Fido2 credentials index from server.
    /// If certificates are stored in TrustManager (assumption that TM is running as this is a requirement) it will start a request to the TrustManager.
    /// Results of the query will contain information needed to prompt user for the required PIN, if needed. 
    ///    No information will be sent to the UI regarding this in this connections and the UI must most likely query client status for information to display.
    /// Subsequent flows in the negotiation process will then call the End point loginMfaFido2PinAsync
    /// </summary>
    /// <param name="unused"></param>
    /// <returns>EmptyContract</returns>
    public async Task<object> loginMfaFido2Async(string unused = null)
    {
        Log.Debug($"LoginMfaFido2");

        // Returns once the request is started; the UI learns any PIN needs by querying client
        // status, and then calls loginMfaFido2PinAsync.
        return await _incomingContractLogic.ContractResponseAsync(
            new LoginMfaFido2ContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Send MFA FIDO2 PIN request
    /// </summary>
    /// <param name="pin">string, PIN</param>
    /// <returns>LoginMfaPinContract</returns>
    public async Task<object> loginMfaFido2PinAsync(string pin)
    {
        Log.Debug($"LoginMFaFido2Pin");

        // The FIDO2 PIN travels in the same contract type as an OTP code.
        return await _incomingContractLogic.ContractResponseAsync(
            new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract() { Pin = pin })).ConfigureAwait(false);
    }


    /// <summary>
    /// Send an MFA Push request (begin PUSH verification)
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>LoginMfaPushContract</returns>
    public async Task<object> loginMfaPushAsync(string unused=null)
    {
        Log.Debug($"LoginMfaPush");

        return await _incomingContractLogic.ContractResponseAsync(
            new LoginMfaPushContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Remove login error from status provider, used by web client as a workaround for problem on how 
    /// errors are removed for desktop client
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>LoginMfaPushContract</returns>
    public async Task<object> removeLoginErrorAsync(string unused=null)
    {
        Log.Debug($"removeLoginError");

        return await _incomingContractLogic.ContractResponseAsync(
            new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Abort server side profile selection
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>EmptyContract</returns>
    public async Task<object> abortProfileSelectionAsync(string unused=null)
    {
        Log.Debug($"AbortProfileSelection");

        return await _incomingContractLogic.ContractResponseAsync(
            new AbortProfileSelectionContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancel next automatic login loop try - graceful cancellation of login on next try after profile login
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>EmptyContract</returns>
    public async Task<object> cancelAutoLoginAsync(string unused = null)
    {
        Log.Debug($"CancelAutoLogin");

        return await _incomingContractLogic.ContractResponseAsync(
            new CancelAutoLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancel next login try - graceful cancellation of login on next try after profile login
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>EmptyContract</returns>
    public async Task<object> cancelLoginAsync(string unused = null)
    {
        Log.Debug($"CancelLogin");

        return await _incomingContractLogic.ContractResponseAsync(
            new CancelLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
    }
    /// <summary>
    /// Log out the current user
    /// </summary>
    public void logout(string unused = null)
    {
        Log.Debug($"Logout");

        // Logout is synchronous and has no web guard, so both client types can log out.
        _incomingContractLogic.Logout();
    }

    /// <summary>
    /// Suspend the client's connector loop
    /// </summary>
    /// <returns></returns>
    public async Task suspendAsync(string unused = null)
    {
        Log.Debug($"Suspend");

        NotAllowedOnWeb();

        // Suspend and resume are refused on web; only a desktop client owns a connector loop to
        // pause.
        await _incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Resume the client's connector loop
    /// </summary>
    public void resume(string unused = null)
    {
        Log.Debug($"Resume");

        NotAllowedOnWeb();

        _incomingContractLogic.Resume();
    }

    /// <summary>
    /// Shut down client and all components
    /// </summary>
    public void quit(string unused=null)
    {
        Log.Info($"Quit request received from UI.");

        NotAllowedOnWeb();

        // Quit is logged at Info, not Debug, so a shutdown request shows up in normal logs even
        // when the web guard then refuses it.
        _incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// Acknowledge that a message of the day was displayed.
    /// </summary>
    /// <param name="id"></param>
    public async Task<object> respondMotdAsync(string id)
    {
        Log.Debug($"respondMotd with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Acknowledge that an unsupported shortcut /profile was received
    /// </summary>
    /// <param name="id"></param>
    public async Task<object> respondUnsupportedShortcutAsync(string id)
    {
        Log.Debug($"respondUnsupportedShortcut with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondUnsupportedShortcutContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Activate a "user action profile", used with GUI contract
    /// </summary>
    /// <param name="id">string, id of active action</param>
    public async Task<object> activateUserActionAsync(string id)
    {
        Log.Debug($"activateUserAction with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new ActivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Deactivate a "user action profile", used with GUI contract
    /// </summary>
    /// <param name="id">string, id of active action</param>
    public async Task<object> deactivateUserActionAsync(string id)
    {
        Log.Debug($"deactivateUserAction with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new DeactivateActionContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

   
    /// <summary>
    /// Acknowledge a message
    /// </summary>
    /// <param name="id">message id or profile id</param>
    public async Task<object> respondMessageAsync(string id)
    {
        Log.Debug($"RespondMessage with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondMessageContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Acknowledge a reason message with a value
    /// </summary>
    /// <param name="id">message id</param>
    /// <param name="reason">reason value</param>
    public async Task<object> respondReasonAsync(string id, string reason)
    {
        Log.Debug($"RespondReason with id:{id} and reason: {reason}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondReasonContractLogic(new RespondReasonContract() { Id = id, Reason = reason })).ConfigureAwait(false);
    }

    /// <summary>
    /// Update user action choice
    /// </summary>
    /// <param name="id"></param>
    public async Task<object> respondRenewCredentialsAsync(string id, string password)
    {
        Log.Debug($"RespondRenewCredentials with id: {id}");

        // The password goes into the contract only; the log line carries just the message id.
        return await _incomingContractLogic.ContractResponseAsync(
            new RespondRenewCredentialsContractLogic(new RespondCredentialsContract() { Id = id, Password = password })).ConfigureAwait(false);
    }

    /// <summary>
    /// Update user action choice
    /// </summary>
    /// <param name="id"></param>
    public async Task<object> respondRenewCertificateAsync(string id)
    {
        Log.Debug($"RespondRenewCertificate with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Update user action choice with pin
    /// </summary>
    /// <param name="id"></param>
    /// <param name="pin"></param>
    public async Task<object> respondRenewCertificatePinAsync(string id, string pin)
    {
        Log.Debug($"RespondRenewCertificatePin with id: {id}");

        // The PIN is sent on but never logged.
        return await _incomingContractLogic.ContractResponseAsync(
            new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract() { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Ask for a renewal of external authentication
    /// </summary>
    /// <param name="id"></param>
    public async Task<object> respondRenewExternalAsync(string id)
    {
        Log.Debug($"RespondRenewExternal with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Provide MFA OTP code
    /// </summary>
    /// <param name="id"></param>
    /// <param name="pin"></param>
    public async Task<object> respondMfaCodeAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaCode with id: {id}");

        // Only the message id is logged; the OTP code stays out of the log.
        return await _incomingContractLogic.ContractResponseAsync(
                new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Query FIDO2 key
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<object> respondMfaFido2Async(string id)
    {
        Log.Debug($"RespondMfaFido2 with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Provide FIDO2 PIN code
    /// </summary>
    /// <param name="id"></param>
    /// <param name="pin"></param>
    public async Task<object> respondMfaFido2PinAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaFido2Pin with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
                new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Send an MFA Push verification
    /// </summary>
    /// <param name="id"></param>
    public async Task<object> respondMfaPushAsync(string id)
    {
        Log.Debug($"RespondMfaPush with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondMfaPushContractLogic(new UserActionContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Send Enter Password with the user provided password
    /// and update process
    /// </summary>
    /// <param name="id"></param>
    /// <param name="password"></param>
    public async Task<object> respondEnterPasswordAsync(string id, string password)
    {
        Log.Debug($"respondEnterPassword with id: {id}");

        // The password is passed through in the contract but kept out of the log.
        return await _incomingContractLogic.ContractResponseAsync(
            new RespondEnterPasswordContractLogic(new RespondCredentialsContract() { Id = id, Password = password })).ConfigureAwait(false);
    }

    /// <summary>
    /// Send EnterPasswordCertificate for the given message id
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<object> respondEnterPasswordCertificateAsync(string id)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");

        // Two overloads share this name; the one-argument form starts the certificate step and the
        // two-argument form below sends its PIN. An RPC caller picks between them by argument
        // count.
        return await _incomingContractLogic.ContractResponseAsync(
            new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id})).ConfigureAwait(false);
    }

    /// <summary>
    /// Send EnterPasswordCertificate with the pin for the selected certificate
    /// </summary>
    /// <param name="id"></param>
    /// <param name="pin"></param>
    /// <returns></returns>
    public async Task<object> respondEnterPasswordCertificateAsync(string id, string pin)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");

        // The PIN overload uses a separate logic class from the one-argument form.
        return await _incomingContractLogic.ContractResponseAsync(
            new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract() { Id = id, Pin = pin })).ConfigureAwait(false);
    }

    /// <summary>
    /// Send EnterPasswordSaml with answer
    /// </summary>
    /// <param name="id">string</param>
    /// <returns></returns>
    public async Task<object> respondEnterPasswordExternalAsync(string id)
    {
        Log.Debug($"respondEnterPasswordExternal with id:{id}");

        return await _incomingContractLogic.ContractResponseAsync(
            new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Reconnect the fallback profile used with a touch message
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<object> respondReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondReconnectFallbackProfile with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(new RespondReconnectFallbackProfile(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancel reconnecting the fallback profile used with touch message
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<object> respondCancelReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondCancelReconnectFallbackProfile with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(new RespondCancelReconnectFallbackProfile(new RespondGenericContract { Id = id})).ConfigureAwait(false);
    }

    /// <summary>
    /// Assume a client update is ready to run and the CLIENT should be exited
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns>ClientUpdateContract</returns>
    public async Task<object> respondClientUpdateAsync(string unused=null)
    {
        Log.Debug($"respondClientUpdate");

        return await _incomingContractLogic.ContractResponseAsync(new RespondClientUpdateContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Respond to a profile configuration update by starting the profile update logic
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<object> respondProfileConfigurationUpdateAsync(string id)
    {
        Log.Debug($"respondProfileConfigurationUpdate");

        return await _incomingContractLogic.ContractResponseAsync(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Respond to user action back to work flow
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<object> triggerUserActionBackAsync(string id)
    {
        Log.Debug($"respondUserActionBack");

        return await _incomingContractLogic.ContractResponseAsync(new RespondUserActionBackLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Respond to an app triggered
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<object> appTriggeredAsync(string id)
    {
        Log.Debug($"appTriggered with id: {id}");

        return await _incomingContractLogic.ContractResponseAsync(new AppTriggeredContractLogic(new AppTriggeredContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancel an app triggered
    /// </summary>
    /// <param name="id">Optional Id, if only one app is triggered the Id is not needed</param>
    /// <returns></returns>
    public async Task<object> appCancelledAsync(string id = null)
    {
        Log.Debug($"respondAppCancelled with id: {id}");

        // A null id is passed through unchanged; the summary says it is enough when only one app
        // is triggered.
        return await _incomingContractLogic.ContractResponseAsync(new AppCancelledContractLogic(new AppCancelledContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Save logs and return logs as a string
    /// </summary>
    /// <param name="unused">unused</param>
    /// <returns></returns>
    public async Task<string> saveLogs(string unused=null) 
    {
        Log.Debug($"saveLogs");

        // Goes straight to the status provider with no contract logic, so the UI gets the log text
        // back as a plain string.
        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh the current entitlements (only used for web based client now)
    /// </summary>
    /// <returns>EntitlementContract</returns>
    public async Task<object> getEntitlementsAsync(string unused = null)
    {
        Log.Debug($"getEntitlements");

        return await _incomingContractLogic.ContractResponseAsync(new GetEntitlementsContractLogic(new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Send a system information update, like update of current locale, operating system or device id
    /// </summary>
    /// <param name="locale"></param>
    /// <param name="os"></param>
    /// <param name="deviceId"></param>
    /// <returns></returns>
    public async Task<object> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        // The browser and host arguments are sent on in the contract but are not logged.
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");

        return await _incomingContractLogic.ContractResponseAsync(new SetSystemInformationContractLogic(
            new SetSystemInformationContract { Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host}))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Acknowledge that the portal banner has been displayed
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        // This call and the two below return nothing and go straight to the status provider,
        // without the contract logic.
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Acknowledge that the portal banner has been removed
    /// </summary>
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        // Always passes true; the UI has no way to turn the intro message back on through this
        // call.
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Reload profiles from RiskLogin to fetch changes in tags and update links from static link broker
    /// </summary>
    public void reloadWebProfiles()
    {
        // Logged at Warn so any use outside debugging stands out in production logs.
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Throw a not allowed exception if running as web
    /// </summary>
    private void NotAllowedOnWeb()
    {
        // The check uses the isWeb flag passed to the constructor, not
        // StatusProvider.AppSettings.ClientType, so the two web tests in this class can disagree
        // if the values are built differently.
        if (!_isWeb) return;
        Log.Warn("Web Client attempted an API that is not allowed.");
        // Refusal travels back to the caller as a JSON-RPC error with code -10 and message "Not
        // allowed"; no contract logic runs, so guarded calls have no side effects on web.
        throw new StreamJsonRpc.RemoteInvocationException("Not allowed", -10, null);
    }
    
}
