using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns one kind of consumable into user actions and handles the user's answers to them.
/// </summary>
public abstract class UserActionLifeCycleHandler
{
    protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
    {
        Logic = logic;
    }

    protected UserActionLifeCycleLogic Logic { get; }

    /// <summary>
    /// Shows the action to the user.
    /// </summary>
    protected void RequestAction(IUserAction action, ConsumableProperties props)
    {
        Log.Debug($"Request user action '{action}' from '{props?.Source}'.");
        Logic.RequestNewInput(action);
    }

    /// <summary>
    /// Consumables this handler does not know are ignored.
    /// </summary>
    public virtual Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Answers to actions this handler does not know are ignored.
    /// </summary>
    public virtual Task ProcessAsync(IUserAction action)
    {
        return Task.CompletedTask;
    }
}
