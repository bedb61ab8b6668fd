using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Holds the actions of one session that wait for the user, and tells the interface when they
/// change.
/// </summary>
public interface IActionCenter
{
    event Func<Task> OnPendingConsumerActionsUpdatedAsync;

    event WeblinkActivatedDelegate OnSendWeblink;

    event SamlLinkDelegate OnSendSamlLink;

    event Action OnSendCurrentState;

    AppShortcutStore AppShortcutStore { get; }

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);

    /// <summary>
    /// Shows the action to the user, or updates it when it is shown already.
    /// </summary>
    Task RequestNewInputAsync(ILoginAction action);

    /// <summary>
    /// Takes the action away; notify tells whether the interface is told at once.
    /// </summary>
    Task RemoveRequestAsync(ILoginAction action, bool notify);

    /// <summary>
    /// Clears the processing mark of the pending login action, so the user can answer again.
    /// </summary>
    void ResetLoginActionProcessing();
}
