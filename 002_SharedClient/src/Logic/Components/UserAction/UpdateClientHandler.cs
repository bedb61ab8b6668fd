/*
 * Turns update results into a single NewClientUpdateAction and reacts when the user acts on it.
 * ConsumeAsync accepts only UpdateClientConsumable items. The first Complete result creates the
 * action and stores the start-update callback. Later results update its link and downloading flag
 * and ask the logic to show it again. ProcessAsync handles only that same action instance: it
 * clears the flags, calls the stored callback, and, if starting fails, puts the error message back
 * on the action. Downloading or Error results that arrive before any Complete result are only
 * logged.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class UpdateClientHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Assigned together with _updateClientAction on the first Complete result and not replaced
    /// afterwards.
    /// </summary>
    private StartUpdatingDelegate? _startUpdating;
    private NewClientUpdateAction? _updateClientAction;

    public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not UpdateClientConsumable updateAction)
        {
            return Task.CompletedTask;
        }

        var result = updateAction.UpdateResult;
        switch (result.State)
        {
            case UpdateClientState.Complete:
                
                // Only the first Complete result creates the action; later ones reuse it, so the
                // same instance is the one that stays requested.
                if (_updateClientAction == null)
                {
                    Log.Debug("Update state 'complete' - create update action");
                    _startUpdating = result.StartUpdateAction;
                    _updateClientAction = new NewClientUpdateAction(){IsInformed = true, UpdateLink = result.UpdateLink, IsUpgradableGnomeSoftware = result.IsUpgradableGnomeSoftware};
                    RequestAction(_updateClientAction, props);
                }
                else
                {
                    Log.Debug("Update state 'complete'");
                    // A null or empty link keeps the earlier link instead of clearing it.
                    if (!string.IsNullOrEmpty(result.UpdateLink))
                    {
                        _updateClientAction.UpdateLink = result.UpdateLink;
                    }
                    _updateClientAction.IsDownloading = false;
                    Logic.RequestNewInput(_updateClientAction);
                }
                break;
            
            // Because of the when guard, a Downloading result that arrives before any Complete
            // result falls through to the default case and is only logged.
            case UpdateClientState.Downloading when _updateClientAction != null:
                Log.Debug("Update state 'downloading' - create update action");
                _updateClientAction.IsDownloading = true;
                Logic.RequestNewInput(_updateClientAction);
                break;
            
            case UpdateClientState.Error when _updateClientAction != null:
                Log.Debug("Update state 'error'");
                _updateClientAction.IsDownloading = false;
                Logic.RequestNewInput(_updateClientAction);
                break;
            
            default:
                Log.Debug("Unhandled update state: '" + System.Enum.GetName(typeof(UpdateClientState), result.State) + "'");
                break;
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        // The reference comparison ensures that only the stored instance can trigger an update.
        if (action is not NewClientUpdateAction updateAction || updateAction != _updateClientAction)
        {
            return Task.CompletedTask;
        }

        // Both flags are cleared and the action is refreshed before the update starts.
        _updateClientAction.IsInformed = false;
        _updateClientAction.IsDownloading = false;
        Logic.RequestNewInput(_updateClientAction);

        Log.Info("Trigger version update");

        // This was assigned in the same branch that created _updateClientAction, and the check
        // above requires that action to exist.
        if (_startUpdating!.Invoke(out var errorMessage))
        {
            return Task.CompletedTask;
        }

        Log.Warn("Failed to start update package");
            
        // On failure, the informed state is restored together with the error message, so the
        // action is shown again.
        _updateClientAction.ErrorMessage = errorMessage;
        _updateClientAction.IsInformed = true;
        _updateClientAction.IsDownloading = false;
        Logic.RequestNewInput(_updateClientAction);
        return Task.CompletedTask;
    }
}
