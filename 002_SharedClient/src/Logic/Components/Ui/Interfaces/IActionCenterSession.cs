using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// What an interface request may do with the actions of the current session.
/// </summary>
public interface IActionCenterSession
{
    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);

    /// <summary>
    /// Hands the user's answer to a user action to the handlers of the session.
    /// </summary>
    Task ProcessUserActionAsync(IUserAction action);

    /// <summary>
    /// Launches the app shortcut of that name; false when the session's sites offer none.
    /// </summary>
    bool TriggerApp(string id);
}
