/*
 * Runs a client's login against a controller. InitializeController runs first: it binds the
 * controller URL, retrieves the controller's CA certificate, checks it against an expected
 * fingerprint and resolves the identity provider. LoginAsync or LoginWithOnBoardingOtpAsync then
 * get a claims token or validate an OTP, then entitlement tokens, then a VPN certificate, in that
 * order. The _controllerUrl and _identityProvider fields carry state between these calls,
 * EnsureOperationValid guards them, and CleanUp resets them. Many connection, HTTP and parsing
 * failures first raise OnCollectiveFailoverTriggeredAsync; other failures become
 * ErrorMessageException or IOErrorMessageException carrying display messages.
 */
using CryptographyExtensions = Shared.Cryptography.CertificateExtensions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using StreamJsonRpc;

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Dispose only calls CleanUp, so disposing clears login tokens and the controller binding but
    /// keeps the injected dependencies referenced.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        private IControllerApi _controllerApi;
        private ICertificateProvider _certificateProvider;
        private ISecureStorage _secureStorage;
        private ITokenProvider _tokenProvider;
        /// <summary>
        /// Passed unchanged to RetrieveCaCertificate on each SetNewController call.
        /// </summary>
        private bool _requireCaCertificateInSystemStorage;

        /// <summary>
        /// Set by SetNewController and cleared by CleanUp; while it is null, EnsureOperationValid
        /// rejects every login step with InvalidOperationException.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Assigned by InitializeController, overwritten by LoginAsync with loginData's provider,
        /// and read by the OTP, entitlement and VPN steps.
        /// </summary>
        private IdentityProvider _identityProvider;
        /// <summary>
        /// Fixed at two seconds in the constructor; it bounds both the desktop DNS query and the
        /// mobile resolver call.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout;

        /// <summary>
        /// Handlers return whether a collective failover was started; a true result makes
        /// TriggerFailoverAsync throw instead of letting the caller report its own error.
        /// </summary>
        public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

        public ControllerLoginApi(IControllerApi controllerApi, ICertificateProvider certificateProvider,
            ISecureStorage secureStorage, ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Called from catch blocks just before they throw a user-facing error; if the event
        /// reports success, CollectiveFailoverPendingException is thrown here, so the caller's
        /// following throw never runs. Otherwise it returns and the caller's own error is thrown.
        /// </summary>
        private async Task TriggerFailoverAsync()
        {
            var success = await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);

            if (success == true)
            {
                throw new CollectiveFailoverPendingException();
            }
        }

        /// <summary>
        /// Clears both the token provider's claims and authorization data and the certificate
        /// provider's login tokens; LoginAsync calls it on every failure path it catches, and
        /// CleanUp calls it too.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;

            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With checkAll false only the controller URL is required; LoginAsync uses that form
        /// because it sets _identityProvider from loginData right afterwards, while the entitlement
        /// and VPN steps pass true.
        /// </summary>
        private void EnsureOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// All three must hold: a controller URL is bound, an identity provider is set, and the API
        /// reports it was initialized.
        /// </summary>
        public bool IsControllerInitialized() => _controllerUrl != null
            && _identityProvider != null
            && _controllerApi.IsInitialized;

        /// <summary>
        /// Must run before any login. newCertificateFingerprint reports which expected fingerprint
        /// matched the retrieved certificate and stays null when no new certificate was retrieved
        /// or none matched.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint,
            string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider,
            out string newCertificate, out string newCertificateFingerprint)
        {
            newCertificateFingerprint = null;
            SetNewController(controllerUrl, out newCertificate);

            // When no new certificate comes back, for example after migrating to the next CA
            // inside SetNewController, the fingerprint check is skipped entirely.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A freshly retrieved certificate with no expected fingerprint cannot be verified,
                // so it is rejected as invalid.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the " +
                        "keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, 0);
                }

                // The thumbprint is compared case-insensitively below, so the casing of the
                // fingerprint supplied with the URL does not matter.
                var controllerCaFingerprint = CryptographyExtensions.GetSha256ThumbprintLower(newCertificate);

                // Example: if the controller's thumbprint equals nextCaFingerprint but not
                // caFingerprint, the check passes and newCertificateFingerprint becomes
                // nextCaFingerprint.
                if (!CheckFingerprints(controllerCaFingerprint, caFingerprint, nextCaFingerprint,
                    out newCertificateFingerprint))
                {
                    // Reset because CheckFingerprints sets its out value to nextCaFingerprint even
                    // when the check fails.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                        $"URL: {caFingerprint}, Controller: {controllerCaFingerprint}\n" +
                        "Full Certificate: " + newCertificate);
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, 0);
                }

                Log.Info("CA fingerprint verified.");
            }

            // Runs whether or not a certificate was retrieved; FetchIdentityProvider throws for an
            // unknown name, so _identityProvider is only assigned on success.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");

            _identityProvider = identityProvider;
        }

        /// <summary>
        /// The current fingerprint is tried first and the next one only if it is non-empty;
        /// matchingFingerprint is set to nextCaFingerprint whenever the first test fails, even on a
        /// false result. Example: controller "ab", ca "AB" gives true and "AB"; controller "cd", ca
        /// "ab", next "" gives false and "".
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint,
            string nextCaFingerprint, out string matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            matchingFingerprint = nextCaFingerprint;

            return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint,
                StringComparison.InvariantCultureIgnoreCase);
        }

        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // Assigned before any network call, so the URL stays bound even when the rest of this
            // method throws.
            _controllerUrl = controllerUrl;

            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                // The returned certificate may be null, in which case the API is initialized with
                // the provider's existing CaCertificate.
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi,
                    _secureStorage, _requireCaCertificateInSystemStorage);

                try
                {
                    // If initialization rejects the CA and migrating to the next CA certificate
                    // succeeds, execution continues normally; any other certificate failure
                    // becomes InvalidCertificateError.
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException x)
                {
                    // Cleared so InitializeController skips fingerprint pinning for a certificate
                    // that was not accepted.
                    newCertificate = null;

                    if (!x.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, 0);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError, 0);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, 0);
            }
            catch (HttpException e)
            {
                // Status codes below 500 are read as the host not being a controller, higher ones
                // as an internal error: a 404 yields NotAController, a 503 yields InternalError.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController, 0);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError, 0);
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// A null contract from the API means the name is unknown and yields
        /// InvalidIdentityProvider; HTTP failures are split at 500 as in SetNewController.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                var provider = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                if(provider == null)
                {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider, 0);
                }
                return IdentityProvider.CreateDefaultProviderFromContract(provider);
            }
            catch (HttpException e)
            {
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController, 0);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError, 0);
            }
        }

        /// <summary>
        /// Requires only a bound controller URL. Every handled failure clears login tokens, so a
        /// half-finished login does not leave a claims token or authorization data behind.
        /// </summary>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            EnsureOperationValid();
            // Overwrites the provider set by InitializeController; the later steps'
            // EnsureOperationValid(true) checks pass because of this assignment.
            _identityProvider = loginData.IdentityProvider;

            Log.Info($"Logging in using '{_identityProvider.Name}'.");

            try
            {
                await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);

                await UpdateVpnCertificateAsync().ConfigureAwait(false);

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken, 0);
            }
            catch (CollectiveFailoverPendingException)
            {
                Log.Info("Login aborted due to collective failover during token retrieval.");
                CleanLoginTokens();
                throw;
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError, 0);
            }
            catch (OnBoardingOtpException)
            {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message, 0);
            }
        }

        /// <summary>
        /// Needs both the controller URL and the identity provider, and validates the OTP against
        /// the stored _identityProvider rather than loginData's. Unlike LoginAsync it does not
        /// clear login tokens on failure, and most errors attempt a failover before being reported.
        /// </summary>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            EnsureOperationValid(true);

            try
            {
                var response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider,
                    loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false);
                // A null response gives a null warning through the null-conditional access, so
                // nothing is added.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);

                await UpdateVpnCertificateAsync().ConfigureAwait(false);

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException) when (loginData.IdentityProvider is SamlProvider)
            {
                throw;
            }
            catch (NoEntitlementException)
            {
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken, 0);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError, 0);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(e.Message, 0);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " +
                    e.Message);

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(e.Message, 0);
            }
            catch(HttpException)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.InternalError, 0);
            }
            catch(ArgumentException e)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")", 0);
            }
            catch(FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator, 0);
            }
        }

        /// <summary>
        /// The lookup itself is synchronous; the method is async only so the catch blocks can await
        /// the failover. On an invalid CA it migrates to the next CA and retries once, and any
        /// exception from that retry leaves the catch block unhandled by its sibling handlers.
        /// </summary>
        public async Task<ProviderNameObject> GetProviderDetailsAsync(string providerName)
        {
            try
            {
                Log.Info($"Fetching provider details for '{providerName}'.");
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(e.Message);
                }

                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. " +
                    $"Reason: (HTTP { e.StatusCode }) {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.InternalError, 0);
            }
        }

        /// <summary>
        /// Clears the certificate provider's login tokens before requesting a fresh claims token.
        /// The specific HTTP exception handlers sit above the general HttpException handler so they
        /// are matched first.
        /// </summary>
        private async Task LoginControllerAsync([NotNull] LoginData loginData,
            AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);

            _certificateProvider.CleanLoginTokens();

            try
            {
                var response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                // ArgumentNullException derives from ArgumentException, so a null response is
                // caught by the ArgumentException handler below: failover is attempted, then
                // PleaseContactYourAdministrator is shown with the exception message appended.
                if (response == null)
                {
                    throw new ArgumentNullException(nameof(response));
                }
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                var response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            // No token retrieved in Web-based Login Workflows
            catch (HttpSeeOtherException)
            {
                // Rethrown unchanged so the general HttpException handler does not report it as an
                // internal error.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                // HTTP 406 Not Acceptable is treated as an API version mismatch once the failover
                // attempt has not started.
                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // Rejected credentials trigger no failover; the provider's token is discarded and
                // the caller's own failure text is both logged and shown.
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                _identityProvider.DiscardToken(true);

                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed, 0);
            }
            // On boarding process starts
            catch (HttpPreconditionFailedException e)
            {
                // The 412 body is parsed as an on-boarding error: OtpRequired leads to
                // OnBoardingOtpException, otherwise the body message is logged and
                // OnBoardingFailedError is shown.
                var body = e.Body.ToObject<OnBoardingRestErrorContract>();

                if (body.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = body.OtpMessage,
                        Username = body.Username
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{ _controllerUrl }'. { body.Message }");
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError, 0);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. " +
                    $"Reason: (HTTP { e.StatusCode }) {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.InternalError, 0);
            }
            catch (CryptographicException e)
            {
                // Cryptographic failures show their own message and do not attempt a failover.
                throw new ErrorMessageException(e.Message, 0);
            }
            catch (ArgumentException e)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")", 0);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator, 0);
            }
        }

        /// <summary>
        /// A null warning adds nothing; otherwise a consumable with the message and expiry is
        /// appended to loginData.Consumables for later display.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData,
            PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Requires both URL and identity provider. An empty token list raises
        /// NoEntitlementException, which LoginAsync and LoginWithOnBoardingOtpAsync map to user
        /// messages. HttpLicenseException is handled before HttpException so the license error
        /// keeps the HTTP status code.
        /// </summary>
        private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
        {
            EnsureOperationValid(true);

            try
            {
                Log.Info("Getting entitlement tokens for the first time.");

                var token = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);

                if (token.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, token);
                }
                else
                {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                    $" Reason: {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException e)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP { e.StatusCode }) {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(e.Message, 0);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator, 0);
            }
            catch (InvalidClaimsTokenException e)
            {
                // An invalid claims token is reported directly, without a failover attempt.
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken, 0);
            }
        }

        /// <summary>
        /// A non-empty message of the day becomes a full-screen consumable tied to the controller
        /// host. ForceKeepMeSignedIn is overwritten on every call and becomes null when
        /// ClientSettings is absent.
        /// </summary>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }

            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Requires both URL and identity provider; a false result from the API is reported as
        /// LoginFailed, while IO and HTTP failures attempt a failover first.
        /// </summary>
        private async Task UpdateVpnCertificateAsync()
        {
            EnsureOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");

                if(_controllerApi.UpdateVpnCertificate())
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else
                {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed, 0);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                    $" Reason: {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP { e.StatusCode }) {e.Message}");

                await TriggerFailoverAsync().ConfigureAwait(false);

                throw new ErrorMessageException(e.Message, 0);
            }
        }

        /// <summary>
        /// Uses _identityProvider as set by InitializeController or LoginAsync; unlike the login
        /// methods it does not call EnsureOperationValid.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed() => _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);

        /// <summary>
        /// Android and iOS use the platform resolver in HandleMobileIsDnsResponsive; other
        /// platforms send a direct DnsClient query.
        /// </summary>
        private static bool IsMobile =>
           OperatingSystem.IsAndroid() ||
           OperatingSystem.IsIOS();
        /// <summary>
        /// Sends one uncached A query for the controller host with the two-second timeout; any
        /// completed query counts as responsive, whatever records it returns. Every exception,
        /// including the NullReferenceException from an unbound _controllerUrl, is caught and
        /// yields false.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }

            try
            {
                var lookup = new DnsClient.LookupClient();
                var question = new DnsClient.DnsQuestion(_controllerUrl.Url.Host, DnsClient.QueryType.A,
                    DnsClient.QueryClass.IN);
                var options = new DnsClient.DnsQueryAndServerOptions
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                };
                await lookup.QueryAsync(question, options, default);
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("DNS lookup failed: " + e.Message);
                return false;
            }
        }

        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            // Null-conditional access means an unbound controller or a URL without a host returns
            // false without any lookup.
            var host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                // Cancels the resolver after the two-second timeout; the resulting cancellation
                // exception is caught below and yields false.
                using var cts = new System.Threading.CancellationTokenSource(_dnsResponseTimeout);
                var addresses = await System.Net.Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                // Responsive only if at least one address resolved; an empty result counts as
                // unresponsive.
                return addresses != null && addresses.Length > 0;
            }
            catch (Exception e)
            {
                Log.Debug($"DNS resolution failed for host '{host}': {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears tokens first, then drops URL and provider, then resets the API. Afterwards
        /// IsControllerInitialized is false and the login methods throw InvalidOperationException
        /// until InitializeController runs again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        public void Dispose() => CleanUp();
    }
}
