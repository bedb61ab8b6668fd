using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Holds the user actions of a session from the moment a consumable asks for one until the user's
/// answer is handled. The handlers decide which actions a consumable makes.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer
{
    private readonly object _lock = new();
    private readonly List<UserActionLifeCycleHandler> _handlers = new();
    private readonly List<IUserAction> _pendingUserActions = new();

    /// <summary>
    /// Raised after the pending actions changed.
    /// </summary>
    public event Func<Task> OnPendingUserActionsUpdatedAsync;

    public void AddHandler(UserActionLifeCycleHandler handler)
    {
        _handlers.Add(handler);
    }

    public void RemoveHandler(UserActionLifeCycleHandler handler)
    {
        _handlers.Remove(handler);
    }

    public List<IUserAction> GetPendingUserActions()
    {
        lock (_lock)
        {
            return _pendingUserActions.ToList();
        }
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_lock)
        {
            return _pendingUserActions.Find(action => action.Id == id);
        }
    }

    /// <summary>
    /// Shows the action, or replaces the shown action with the same id.
    /// </summary>
    public void RequestNewInput(IUserAction action)
    {
        lock (_lock)
        {
            var index = _pendingUserActions.FindIndex(pending => pending.Id == action.Id);
            if (index < 0)
            {
                _pendingUserActions.Add(action);
            }
            else
            {
                _pendingUserActions[index] = action;
            }
        }

        _ = NotifyAsync();
    }

    /// <summary>
    /// Takes away every pending action of the given types.
    /// </summary>
    public Task RemoveRequestsAsync(params Type[] actionTypes)
    {
        int removed;
        lock (_lock)
        {
            removed = _pendingUserActions.RemoveAll(action => actionTypes.Any(actionType => actionType.IsInstanceOfType(action)));
        }

        return removed > 0 ? NotifyAsync() : Task.CompletedTask;
    }

    public Task RemoveRequestAsync(IUserAction action)
    {
        bool removed;
        lock (_lock)
        {
            removed = _pendingUserActions.Remove(action);
        }

        return removed ? NotifyAsync() : Task.CompletedTask;
    }

    public Task ConsumeAsync(IConsumable consumable)
    {
        return ConsumeAsync(consumable, new ConsumableProperties());
    }

    /// <summary>
    /// Every handler sees the consumable; those that know it make actions from it.
    /// </summary>
    public async Task ConsumeAsync(IConsumable consumable, ConsumableProperties properties)
    {
        Log.Debug($"Consume '{consumable.GetType().Name}'.");
        foreach (var handler in _handlers.ToList())
        {
            await handler.ConsumeAsync(consumable, properties).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Hands the user's answer to the handlers.
    /// </summary>
    public async Task ProcessAsync(IUserAction action)
    {
        foreach (var handler in _handlers.ToList())
        {
            await handler.ProcessAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Makes the provider handlers of renewals; set by the session that owns this logic.
    /// </summary>
    public ProviderHandlerFactory? ProviderHandlerFactory { get; set; }

    /// <summary>
    /// The error of the last token renewal, null when it succeeded or none ran.
    /// </summary>
    public ErrorMessage? TokenRenewalError { get; private set; }

    /// <summary>
    /// A token renewal ended (or gave way to a second factor); its error is kept for the
    /// interface, which is told.
    /// </summary>
    public Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        TokenRenewalError = errorMessage;
        return NotifyAsync();
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider)
    {
        return (ProviderHandlerFactory ?? throw new InvalidOperationException("No provider handler factory is set."))
            .CreateProviderHandler(identityProvider, false);
    }

    private Task NotifyAsync()
    {
        return AsyncEvent.InvokeAsync(OnPendingUserActionsUpdatedAsync);
    }
}
