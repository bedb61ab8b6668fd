using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    /// <summary>
    /// One pass of the token workflow: initialize the API, refresh or update the claims token,
    /// renew it through the user, update the entitlements and the VPN certificate, check the next
    /// CA and report the device claims, as the Should* checks decide.
    /// </summary>
    private async Task InternalProcessAsync(Time currentTime)
    {
        if (ShouldInitialize())
        {
            Log.Info($"Initializing the controller API for '{_controllerUrl}'.");
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        SelectTokenUpdate();

        if (ShouldRefreshClaimsToken())
        {
            Log.Info("Refreshing the claims token.");
            _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            InitializeProviderHandler();
            await InitiateTokenRenewalAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateClaimsToken())
        {
            if (!await UpdateClaimsTokenAsync().ConfigureAwait(false))
            {
                return;
            }
        }

        if (ShouldUpdateEntitlementToken())
        {
            await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        }

        if (ShouldUpdateVpnCertificate() && !_controllerApi.UpdateVpnCertificate())
        {
            Log.Warn("The VPN certificate could not be updated.");
        }

        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// While nothing is under way, the validity of the tokens decides the next step: an expired
    /// claims token is fetched anew (through the user for providers that need one), one to be
    /// renewed is refreshed, and entitlements no longer valid are fetched again.
    /// </summary>
    private void SelectTokenUpdate()
    {
        if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate)
        {
            return;
        }

        switch (_tokenProvider.ClaimsTokenValidity)
        {
            case TokenValidity.Expired:
                UpdateOrRenewClaimsToken();
                return;
            case TokenValidity.Renew:
                _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                return;
        }

        if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    /// <summary>
    /// False when the pass stops here: a second factor is asked for, or the controller refused the
    /// login and the session is logged out.
    /// </summary>
    private async Task<bool> UpdateClaimsTokenAsync()
    {
        try
        {
            var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
            return true;
        }
        catch (HttpPreconditionFailedException e)
        {
            var body = e.Body.ToObject<OnBoardingRestErrorContract>();
            if (body?.OtpRequired != true)
            {
                throw;
            }

            await HandleLoginMfaAsync(body).ConfigureAwait(false);
            return false;
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn($"The controller '{_controllerUrl}' no longer accepts the login.");
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InvalidClaimsToken));
            return false;
        }
    }
}
