/*
 * Wraps the low-level controller client (`ControllerCoreApi`) with the client-side bookkeeping
 * each request needs: claims and entitlement tokens in `tokenProvider`, on-boarding cookies in
 * `secureStorage`, device-claims updates and CA certificate migration. Authentication results from
 * `UpdateClaimsTokenAsync` or `ValidateOnBoardingOtpAsync` go through
 * `HandlePostAuthenticationAsync`. That method stores the cookie, publishes the authentication
 * data and starts a device-claims update. `UpdateEntitlementTokensAsync` then authorizes with the
 * resulting claims token and the device-claims token. Most calls read `tokenProvider.ClaimsToken`
 * at call time and need `Initialize` to have set the controller URL and CA. When the controller's
 * certificate is rejected as an invalid CA, several calls switch to the stored next CA and retry
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using IOFile = System.IO.File;
using IOException = System.IO.IOException;

// ReSharper disable InconsistentNaming

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The class serves as the controller API, the remedy-action handler and both certificate
    /// fetchers. The primary-constructor parameters are captured and used directly by the members,
    /// so every role shares the same storage, token provider and core client.
    /// </summary>
    public class ControllerApi(
        ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider,
        ICertificateProvider certificateProvider,
        ITokenProvider tokenProvider,
        Setup.Setup setup,
        IDeviceClaimsHandler deviceClaimsHandler,
        OverrideSrcIpProvider overrideSrcIpProvider,
        int connectionTimeout)
        : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// Created once per instance. It has no controller URL or CA until `Initialize` runs, which
        /// `IsInitialized` reports; `MigrateNextCaCertificate` re-initializes this same object.
        /// </summary>
        private readonly ControllerCoreApi _coreApi = new(overrideSrcIpProvider, connectionTimeout);

        /// <summary>
        /// Will be saved in case the device script get outdated and we should update them
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        /// <summary>
        /// Paired with `_onDemandClaims`; both stay null until `RunDeviceClaimsUpdateAsync` has
        /// run. A scheduled update started before that passes null lists to the device-claims
        /// handler.
        /// </summary>
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public bool IsInitialized => _coreApi.IsInitialized;
        /// <summary>
        /// Raised through `AsyncEvent.InvokeAsync` only when authorization returns no tokens but
        /// carries admin-controlled, forced profile settings.
        /// </summary>
        public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;
        /// <summary>
        /// Raised whenever an authorization response offers a client update, whether or not
        /// entitlement tokens were returned.
        /// </summary>
        public event Func<ClientUpdateContract, Task> OnClientUpdateOfferedAsync;

        /// <summary>
        /// Clears both the core connection state and the device-claims handler, so a later session
        /// starts without either.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection() => _coreApi.ResetConnection();

        /// <summary>
        /// The caller supplies the CA explicitly here. `Reinitialize` instead takes the CA
        /// currently held by `certificateProvider`, which may have changed through migration.
        /// </summary>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// The lists are cached before the update starts so that
        /// `StartScheduledDeviceClaimUpdateAsync` can repeat the update later with the same claims
        /// and checksums.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            await deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // The lambda reads `tokenProvider.ClaimsToken` only when the handler actually
            // downloads scripts, so the download uses the latest claims token. The
            // post-authentication path instead binds the token from its authentication response.
            await deviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims, _deviceScriptChecksums,
                                                                   scriptsToDownload => _coreApi.DownloadScripts(tokenProvider.ClaimsToken, scriptsToDownload));
        }

        /// <summary>
        /// Builds the on-boarding cookie key from the CA, the provider and the device, and loads
        /// any stored cookie. It requests a claims token and hands the result to
        /// `HandlePostAuthenticationAsync`, then discards the provider's token.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key may be null here; in that case `HandlePostAuthenticationAsync` derives one
            // from the username in the response.
            string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(certificateProvider.CaCertificate, provider, systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = secureStorage.FetchOnBoardingCookie(onBoardingKey);

                // An empty stored value is turned into null, so the controller is sent no cookie
                // at all rather than an empty one.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, systemInformationProvider.DeviceInfo, tokenProvider.ClaimsToken, onBoardingCookie);
            var response = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);

            // Runs only after post-authentication handling, including the device-claims update,
            // has finished without throwing.
            provider.DiscardToken(false);

            return response;
        }

        /// <summary>
        /// Asks the controller to authorize with the current claims token and device-claims token.
        /// A non-empty token list is logged and stored as the new authorization data; an empty one
        /// leaves the previous authorization data in `tokenProvider` untouched.
        /// </summary>
        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");

            // For example, two site entitlements with policies {A, B} and {B, C} log three
            // entitlement lines and then the policy summary "A, B, C". The sorted set removes
            // duplicates and orders the names.
            var authorizationData = _coreApi.Authorize(tokenProvider.ClaimsToken, deviceClaimsHandler.DeviceClaimsToken);

            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                // Summary of Policy names
                var policies = new SortedSet<string>();
                foreach (var siteEntitlements in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlements.ToEntitlementLogString());
                    policies.UnionWith(siteEntitlements.Entitlements.SelectMany(entitlement => entitlement.PolicyNames));
                }
                Log.Info($"Policies: {string.Join(", ", policies)}");
                if (authorizationData.RingfenceRules is {Count: > 0})
                {
                    Log.Info($"{authorizationData.RingfenceRules.Count} Ringfence Rules are received.");
                }
                if (!string.IsNullOrEmpty(authorizationData.ProxyAutoConfigUrl))
                {
                    // When `ProxyAutoConfigPersist` is false the text becomes "It will not
                    // persist."; when it is true, an empty string leaves a double space.
                    var notPersist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{authorizationData.ProxyAutoConfigUrl}' is received." +
                             $" It will {notPersist} persist.");

                }
                if (!string.IsNullOrEmpty(authorizationData.TrustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{authorizationData.TrustedNetworkCheckDnsSuffix}' is received.");
                }
                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }
                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }
                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }
                // Only this branch publishes the authorization data. The forced-profile branch
                // below just raises the event.
                tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData.ProfileSettings is {ControlledByAdmin: true, Force: true})
            {
                Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings).ConfigureAwait(false);
            }

            if (authorizationData.ClientUpdate != null)
            {
                Log.Info($"Client update offered: {authorizationData.ClientUpdate}");
                await AsyncEvent.InvokeAsync(OnClientUpdateOfferedAsync, authorizationData.ClientUpdate).ConfigureAwait(false);
            }

            // A claims token in the authorization response replaces the stored one, whether or not
            // entitlement tokens came back.
            if (authorizationData.ClaimsToken != null)
            {
                tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Without a distinguished name in the claims token, no certificate storage name can be
        /// built. The claims token is marked expired and false is returned, so the caller has to
        /// authenticate again.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            if (string.IsNullOrEmpty(tokenProvider.ClaimsToken?.Info.DistinguishedName))
            {
                tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Expects a claims token with a distinguished name, which `UpdateVpnCertificate` checks
        /// first. The storage name combines the controller URL and that name. Passing `this` lets
        /// the certificate provider call back into `SignVpnCertificate` or the CA fetchers.
        /// </summary>
        private bool RetrieveVpnCertificate()
        {
            string distinguishedName = tokenProvider.ClaimsToken.Info.DistinguishedName;
            string certificateSecureStorageName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
            return certificateProvider.RetrieveVpnCertificate(this, secureStorage, certificateSecureStorageName);
        }

        /// <summary>
        /// Shared by the claims-token and on-boarding OTP paths. It stores a new on-boarding
        /// cookie, copies any password warning into the response and publishes the authentication
        /// data. It then awaits a device-claims update whose script downloads use this response's
        /// claims token.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string onBoardingKey)
        {
            // With no key from the identity provider, the key is derived from the username in the
            // claims token so that a returned cookie can still be stored.
            if (onBoardingKey == null)
            {
                // On-boarding fingerprint must be stored
                string username = authenticationData.ClaimsToken.Info.Username;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(certificateProvider.CaCertificate, username, systemInformationProvider.DeviceInfo);
            }

            var response = new PostAuthenticationResponse();
            // The cookie is stored only when the controller sent one and a key exists; otherwise
            // any stored cookie stays as it was.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                // There is a new on-boarding cookie of the user
                Log.Info("A new on-boarding cookie received, storing");
                secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                response.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Set before the device-claims update starts, so code reacting to that update already
            // sees the new authentication data.
            tokenProvider.AuthenticationData = authenticationData;

            await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                                             scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));
            return response;
        }

        /// <summary>
        /// On an invalid-CA certificate error the call tries to migrate to the stored next CA and
        /// retries once. Any other certificate error, a failed migration or a second failure is
        /// thrown to the caller.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }
                return _coreApi.RefreshClaimsToken(tokenProvider.ClaimsToken);
            }
        }

        /// <summary>
        /// Returns false and clears the force-update flag when no next CA is stored for the
        /// controller host. Otherwise the core client switches to the next CA and profile
        /// fingerprints and storage are migrated. Only then is the provider's CA replaced and a VPN
        /// certificate update forced.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            var url = _coreApi.ControllerUrl;

            Log.Info($"SSL certificate of controller '{url.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");

            // If next certificate fetching is successful, then migrate profiles and storage
            string nextCaCertificate = secureStorage.FetchNextCaCertificate(url.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // Use next CA certificate for the fetch
            _coreApi.Initialize(url, nextCaCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");
            MigrateProfilesCaFingerprints(nextCaCertificate);

            string previousOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(certificateProvider.CaCertificate);
            string newOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            secureStorage.MigrateNextCaCertificate(url.Url.Host, previousOnBoardingPrefix, newOnBoardingPrefix);

            certificateProvider.CaCertificate = nextCaCertificate;
            // Setting `VpnCert` asks for the VPN certificate to be fetched again under the new CA.
            certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        /// <summary>
        /// Initialize OTP seed, when a OTP method can be used. It is also used for authentication.
        /// For details see <see cref="IOtpSeed"/>.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                // Only credential providers supply a password; for any other provider null is
                // sent.
                string userPassword = (identityProvider as CredentialProvider)?.Credentials.Password;
                otpSeed = _coreApi.InitializeOtpSeed(tokenProvider.ClaimsToken, providerId, userPassword);
                // Returns true only for a non-null seed. Connection and HTTP failures are logged
                // and give false; any other exception propagates to the caller.
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Initialize OTP seed before the on-boarding has succeeded. For details see <see cref="IOtpSeed"/>.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                // Uses the same single retry after an invalid-CA migration as
                // `RefreshClaimsToken`. Connection failures are rethrown as display errors
                // carrying the I/O message; HTTP rejections are rethrown as the generic
                // internal-error message.
                return _coreApi.InitializeOnBoardingOtpSeed(provider, systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e)
            {
                if (!e.InvalidCa || !MigrateNextCaCertificate())
                {
                    throw;
                }
                return _coreApi.InitializeOnBoardingOtpSeed(provider, systemInformationProvider.DeviceInfo);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Returns null when the user canceled after the controller accepted the OTP. Otherwise it
        /// returns the post-authentication response and discards the provider's token.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp,
                                                                                  Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For a push OTP that asks for the password, the user's password from a credential
                // provider is sent in place of the OTP text.
                if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider provider)
                {
                    otp = provider.Credentials.Password;
                }

                // Only a RADIUS challenge carries a state; other seeds send null. The timeout
                // falls back to 0 for seeds without one.
                string state = (seed as RadiusChallenge)?.State;
                AuthenticationData authenticationData;

                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, tokenProvider.ClaimsToken, systemInformationProvider.DeviceInfo, otp,
                                                                 state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException e)
                {
                    if (!e.InvalidCa || !MigrateNextCaCertificate())
                    {
                        throw;
                    }
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, tokenProvider.ClaimsToken, systemInformationProvider.DeviceInfo, otp,
                                                                 state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }

                // The key is computed after the request, so after a CA migration during the retry
                // it is built from the new CA.
                string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(certificateProvider.CaCertificate, identityProvider, systemInformationProvider.DeviceInfo);

                // A cancelled flow still keeps the on-boarding cookie when there is a key for it, so
                // the device counts as on-boarded next time. Tokens and device claims are not
                // updated, and null is returned instead of a response.
                if (isCanceled())
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");

                    // Probably the on-boarding succeeded unknown for the user (e.g., second authentication in push OTP,
                    // when windows is slow to turn the PC off)
                    if (onBoardingKey != null)
                    {
                        secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
                    }
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                var response = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
                identityProvider.DiscardToken(false);
                return response;
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string controllerMessage = null;
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    var authenticationError = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    // A "Login" failure type means the first authentication step is no longer
                    // valid. The provider token is discarded and `OnBoardingLoginException` is
                    // thrown, signalling that the whole login has to start over.
                    if (authenticationError.FailureType == "Login") // Initial authentication is invalid (timeouted)
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    controllerMessage = authenticationError.Message;
                }

                // A RADIUS challenge with a non-empty state, answered with 401 or 500, is turned
                // into `RadiusReinitializeException` so that a new challenge can be requested. The
                // controller message is kept.
                if ((seed as RadiusChallenge)?.State is { Length: > 0 } && e.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError)
                {
                    throw new RadiusReinitializeException(e, controllerMessage);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // Errors that are not classed as invalid input are rethrown as-is. Invalid input
                // becomes an OTP-specific display error for push, FIDO2 or code entry.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    throw;
                }

                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true),
                    controllerMessage);
            }
        }

        /// <summary>
        /// This method is not `async`, so every failure below is thrown straight from the call
        /// rather than returned as a faulted task. Success always returns a completed task.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // With `SendPassword` set, credential providers send their password; any other
            // provider sends the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider provider)
                {
                    info.Otp = provider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(tokenProvider.ClaimsToken, info);

                // Checked after the request, so a canceled flow drops the new claims token and
                // leaves `tokenProvider` unchanged.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    tokenProvider.ClaimsToken = claimsToken;
                    return Task.CompletedTask;
                }

                // A null claims token without an exception is reported as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string controllerMessage = null;
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    controllerMessage = Serializer.ToObject<RestErrorContract>(e.Body).Message;
                }

                // Unlike the on-boarding path, any non-null state counts here, including an empty
                // one.
                if (info.State != null && e.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError)
                {
                    throw new RadiusReinitializeException(e, controllerMessage);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                bool isHttpErrorInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);

                // The message depends on the push and FIDO2 flags and on whether the status
                // counted as invalid input. A 401 also carries the controller's own message.
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isHttpErrorInvalidInput), controllerMessage);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports failures through the `out` message and a false result. HTTP, connection and
        /// invalid-claims-token errors are converted; other exceptions still propagate. Success
        /// stores the new claims token and leaves the message null.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");

            errorMessage = null;

            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = _coreApi.GetEnterPasswordClaimsToken(tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                    tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");

                var displayMessage = DisplayMessages.InternalError;
                // For invalid-input statuses the message follows the credential that was sent:
                // SAML token first, then signed data, otherwise password. Any other HTTP status
                // gives the internal-error message.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        displayMessage = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        displayMessage = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        displayMessage = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(displayMessage);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file is deleted in the `finally` block, whether the upload succeeds or throws.
        /// </summary>
        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await _coreApi.UploadLogsAsync(tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
            }
            finally
            {
                IOFile.Delete(zipPath);
            }
        }

        /// <summary>
        /// Compares lowercase SHA-256 thumbprints of the next and current CA. If either CA is null
        /// the profiles are left unmigrated, so this must run while `certificateProvider` still
        /// holds the previous CA.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            // Next certificate fetching is successful, so migrate profiles and storage
            string nextCaSha256 = nextCaCertificate?.GetSha256ThumbprintLower();
            string previousCaSha256 = certificateProvider.CaCertificate?.GetSha256ThumbprintLower();

            if (nextCaSha256 == null || previousCaSha256 == null)
            {
                return;
            }

            setup.MigrateProfilesCaFingerprints(previousCaSha256, nextCaSha256);
        }

        /// <summary>
        /// Signs the given public key for the VPN certificate with the current claims token; this
        /// is the callback used by `certificateProvider.RetrieveVpnCertificate`.
        /// </summary>
        public string SignVpnCertificate(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        /// <summary>
        /// Asks the controller, authenticated with the current claims token, for the CA that is to
        /// follow the current one.
        /// </summary>
        public string GetNextCaCertificate()
        {
            return _coreApi.GetNextCaCertificate(tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// Sends the current claims token to the controller's logout. The local token state in
        /// `tokenProvider` is not cleared here.
        /// </summary>
        public void Logout()
        {
            _coreApi.Logout(tokenProvider.ClaimsToken);
        }
    }
}
