using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Passes the actions of the current session on to the interface.
/// </summary>
public interface IActionCenterConsumer
{
    event Func<Task> OnPendingConsumerActionsUpdatedAsync;

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);
}
