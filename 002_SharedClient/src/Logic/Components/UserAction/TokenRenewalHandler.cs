using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The renewal of a login that needs the user (a web login at the external identity provider):
/// shown until the user starts it, then run by the provider's handler; the controller logic is told
/// when the new token is there.
/// </summary>
public class TokenRenewalHandler : UserActionLifeCycleHandler
{
    private readonly Func<IdentityProvider?> _identityProvider;
    private readonly Func<IdentityProvider, ProviderHandler> _createProviderHandler;
    private TokenRenewalConsumable? _renewal;

    public TokenRenewalHandler(UserActionLifeCycleLogic logic, Func<IdentityProvider?> identityProvider,
        Func<IdentityProvider, ProviderHandler> createProviderHandler) : base(logic)
    {
        _identityProvider = identityProvider;
        _createProviderHandler = createProviderHandler;
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is TokenRenewalConsumable renewal)
        {
            _renewal = renewal;
            RequestAction(new RenewExternalAction(), props);
        }

        return Task.CompletedTask;
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not RenewExternalAction || _renewal == null || _identityProvider() is not { } identityProvider)
        {
            return;
        }

        var renewal = _renewal;
        var providerHandler = _createProviderHandler(identityProvider);
        await providerHandler.RenewTokenAsync(async () =>
        {
            Log.Info("The login was renewed at the identity provider.");
            _renewal = null;
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            renewal.Done();
        }, null, false, false).ConfigureAwait(false);
    }
}
