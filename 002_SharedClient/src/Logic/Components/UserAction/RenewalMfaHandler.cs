/*
 * Handles the second factor the controller asks for while renewing the claims token. ConsumeAsync
 * keeps the one pending renewal and shows an action with a seed from the controller API.
 * ProcessAsync sends the user's code and ends the renewal through one of its callbacks: success,
 * expired login, failover or failure. Only an ErrorMessageException or a missing security key keep
 * the renewal pending and ask the user again.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The second factor the controller asks for while renewing the claims token: shown to the user,
/// the code sent to the controller, the outcome handed back to the controller logic.
/// </summary>
public class RenewalMfaHandler : UserActionLifeCycleHandler
{
    private readonly IControllerApi _controllerApi;
    private readonly Func<IdentityProvider?> _identityProvider;
    private readonly Fido2Handler? _fido2Handler;
    /// <summary>
    /// The one renewal in progress; a new consumable replaces it, and it is cleared whenever the
    /// renewal ends.
    /// </summary>
    private RenewalMfaConsumable? _renewal;

    public RenewalMfaHandler(UserActionLifeCycleLogic logic, IControllerApi controllerApi, Func<IdentityProvider?> identityProvider,
        Fido2Handler? fido2Handler = null)
        : base(logic)
    {
        _controllerApi = controllerApi;
        _identityProvider = identityProvider;
        _fido2Handler = fido2Handler;
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not RenewalMfaConsumable renewal)
        {
            return Task.CompletedTask;
        }

        var identityProvider = _identityProvider();
        try
        {
            // Any exception while setting up the seed fails the renewal at once, and no action is
            // shown.
            var seed = _controllerApi.InitializeOnBoardingOtpSeed(identityProvider!);
            // Stored only after the seed exists, so a failed setup leaves no pending renewal from
            // this consumable.
            _renewal = renewal;
            // A null OTP message is shown as empty text.
            RequestAction(new RenewalMfaAction(renewal.OtpMessage ?? "", seed), props);
        }
        catch (Exception e)
        {
            Log.Warn($"No second factor could be set up for the renewal: {e.Message}");
            renewal.OnFailed();
        }

        return Task.CompletedTask;
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        // Without a pending renewal, an answer does nothing.
        if (action is not RenewalMfaAction mfa || _renewal == null)
        {
            return;
        }

        // Kept in a local because _renewal is cleared before the callbacks run.
        var renewal = _renewal;
        action.Processing = false;
        // With no security key, or no FIDO2 handler, the action is asked again and the renewal
        // stays pending.
        if (mfa.OtpSeed is FIDO2Otp && _fido2Handler?.IsAuthenticatorPresent() != true)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.Fido2NoAuthenticator);
            Logic.RequestNewInput(action);
            return;
        }

        try
        {
            var response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider()!, mfa.OtpSeed, mfa.Pin,
                () => Logic.GetUserActionFromId(mfa.Id) == null).ConfigureAwait(false);
            // The action is removed before the renewal is told. A null response removes it and
            // clears the renewal without calling any callback.
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            _renewal = null;
            if (response != null)
            {
                await renewal.OnSuccessAsync(response).ConfigureAwait(false);
            }
        }
        catch (ErrorMessageException e)
        {
            // A refused code keeps the renewal pending and shows the error on the same action.
            action.ErrorMessage = e.ErrorMessage;
            Logic.RequestNewInput(action);
        }
        catch (OnBoardingLoginException)
        {
            // An expired login and a pending failover end the renewal through their own callbacks;
            // any other exception counts as failure.
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            _renewal = null;
            renewal.OnAuthenticationExpired();
        }
        catch (CollectiveFailoverPendingException)
        {
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            _renewal = null;
            await renewal.OnFailoverAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn($"The second factor of the renewal failed: {e.Message}");
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            _renewal = null;
            renewal.OnFailed();
        }
    }
}
