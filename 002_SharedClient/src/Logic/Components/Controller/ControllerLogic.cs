/*
 * Runs the periodic work against one controller and tracks the token update state in between.
 * ProcessAsync does anything only after the increasing retry timer has timed out. It restarts the
 * timer before calling InternalProcessAsync and resets it only on success. It turns failures into
 * log entries, a switch of the CA certificate choice, or an ApiVersionIncompatibleException. The
 * private _tokenUpdateStatus field is shared by the Should* predicates and by the callbacks handed
 * to the user action lifecycle: MFA success moves it to UpdateEntitlement, while MFA expiry or a
 * finished renewal moves it back to UpdateClaimsToken. DisposeAsync logs out with a three-second
 * cap and then always cleans up the API.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    public event LogoutDelegate OnLogout;
    public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
    /// <summary>
    /// The failover callback in HandleLoginMfaAsync awaits this event through
    /// AsyncEvent.InvokeAsync; it does not use the bool results.
    /// </summary>
    public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync;

    /// <summary>
    /// Steps of the claims and entitlement token flow. Each value is set by one of the helpers
    /// below, and the Should* predicates read it.
    /// </summary>
    private enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa
    }

    private readonly ControllerUrl _controllerUrl;
    private readonly IdentityProvider _identityProvider;
    private ProviderHandler _providerHandler;
    /// <summary>
    /// Starts true and is set back to true after each new claims token.
    /// ShouldCheckNextCaCertificate also needs an initialized API and a claims token before this
    /// flag counts.
    /// </summary>
    private bool _checkNextCaCertificate = true;
    private TokenUpdateStatus _tokenUpdateStatus;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Gates ProcessAsync. It is restarted before each attempt and reset only after a fully
    /// successful pass.
    /// </summary>
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControllerLogic(ControllerUrl controllerUrl, IdentityProvider identityProvider, ControllerApi controllerApi,
        UserActionLifeCycleLogic userActionLifeCycleLogic, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider = tokenProvider;
        // Both validities start as Valid. Without this, ShouldUpdateEntitlementToken, which
        // requires a Valid claims token, would refuse the first entitlement update.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
        // Built with the arguments 1 and 60 and the Inactive behavior, unlike the device claims
        // timer, which uses Normal.
        _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
        _updateDeviceClaimsRetryTimer =
            new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);
        _certificateProvider = certificateProvider;
    }

    public async Task DisposeAsync()
    {
        try
        {
            Log.Info($"Logging out from controller.");
            // WaitAsync stops waiting after 3 seconds and throws TimeoutException. The Logout call
            // started by Task.Run is not cancelled by this.
            await Task.Run(() => _controllerApi.Logout()).WaitAsync(TimeSpan.FromSeconds(3))
                .ConfigureAwait(false);
            Log.Debug("Logout successful.");
        }
        catch (TimeoutException)
        {
            Log.Info("Logout timed out after 3 seconds.");
        }
        catch (Exception e)
        {
            Log.Info("Logout failed. Reason: " + e.Message);
        }
        
        Log.Debug("Cleaning up controller API.");
        // Runs whether the logout succeeded, timed out or failed, because every exception from the
        // logout is caught above.
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");
        _controllerRetryTimer.Reset();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // Until the timer times out, calls return at once, so a failed pass is not retried on
        // every tick.
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // Restarting before the work means that any exception caught below leaves the timer
            // running, and the next attempt waits for its timeout.
            _controllerRetryTimer.RestartTimer(currentTime);
            await InternalProcessAsync(currentTime);
            _controllerRetryTimer.Reset();
        }
        catch (CertificateInvalidException e) when (e.InvalidCa)
        {
            // The CA choice alternates between failures. Example: the first invalid-CA failure
            // sets NextCaCert; if the next attempt also fails, it is set back to NoUpdate, and so
            // on.
            if (_certificateProvider.CertificationForceUpdate ==
                CertificationForceUpdate.NextCaCert)
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. " +
                    $"Will try with the old CA. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                return;
            }

            Log.Error(
                $"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. " +
                $"Reason: {e.Message}");
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
        }
        catch (HttpNotAcceptableException e)
        {
            // This is the only catch that lets an error leave ProcessAsync; all the others only
            // log.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOErrorMessageException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (HttpInternalServerError e)
        {
            Log.Error(
                $"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
        }
    }

    private void InitializeProviderHandler()
    {
        // The handler is created on the first call only; later calls keep the same instance.
        _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider);
    }

    private void UpdateOrRenewClaimsToken()
    {
        // A provider that needs a UI action goes through interactive renewal instead of a direct
        // claims token update.
        _tokenUpdateStatus = _identityProvider.RequireUiAction
            ? TokenUpdateStatus.StartTokenRenewal
            : TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
        // Setting WaitingForMfa first makes ShouldUpdateVpnCertificate return false while the user
        // answers the second factor.
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
        // A null result is reported for the renewal before the MFA request is queued.
        await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
        // Callback order: success goes to HandleNewClaimsTokenAsync, expiry resets the state to
        // UpdateClaimsToken, the third callback logs out with an internal error, and the fourth
        // fires the failover event.
        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
            onBoardingRestErrorContract.OtpMessage, HandleNewClaimsTokenAsync,
            HandleAuthenticationForMfaExpired,
            () =>
            {
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));
            },
            async () =>
            {
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            }));
    }

    private void HandleAuthenticationForMfaExpired()
    {
        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
    {
        if (authResponse.PasswordWarning == null)
        {
            // With no warning in the response, any pending password expiration requests are
            // dropped.
            await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(
                    authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires))
                .ConfigureAwait(false);
        }

        // A new claims token moves the flow on to the entitlement update and re-enables the next
        // CA check.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Initialization waits for a URL and a CA certificate, and runs only while the API is not
        // initialized yet.
        return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        // The entitlement update needs a claims token that is marked Valid, not just one that is
        // present.
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa()
    {
        return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
    }

    private bool ShouldUpdateVpnCertificate()
    {
        if (!_controllerApi.IsInitialized)
        {
            return false;
        }

        // An existing VPN certificate is fetched again only when VpnCert is forced. Example:
        // certificate present with NoUpdate gives false; certificate present with VpnCert goes on
        // to the token checks.
        if (_certificateProvider.VpnCertificate != null && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            return false;
        }

        // A certificate request needs a claims token that is present and not expired.
        if (_tokenProvider.ClaimsToken == null || _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
        {
            return false;
        }

        if (TokenRenewalOngoingOrWaitingForMfa())
        {
            return false;
        }

        return true;
    }

    private bool ShouldCheckNextCaCertificate()
    {
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
        {
            return false;
        }

        return _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        // A suspended site or an expired claims token blocks the update even after the timer has
        // timed out.
        return !_siteStatusProvider.Suspended && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               _updateDeviceClaimsRetryTimer.HasTimedOut(time);
    }

    public void ForceDeviceClaimUpdate()
    {
        // Changes only the timer's behavior; the update itself still happens through
        // ShouldUpdateDeviceClaims.
        _updateDeviceClaimsRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // The status is set before the renewal is queued, so predicates that check for an ongoing
        // renewal already see it.
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() =>
        {
            // When the renewal consumable calls back, the flow returns to the normal claims token
            // update.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }));
    }
}
