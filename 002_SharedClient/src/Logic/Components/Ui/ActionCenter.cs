using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The actions of one session that wait for the user: the login steps of its login handlers and
/// the user actions of its life cycle logic, login steps first; and the app shortcuts its sites
/// offer, launched with the shortcut handler of the program's mode.
/// </summary>
public class ActionCenter : IActionCenter, IActionCenterSession
{
    private readonly object _lock = new();
    private readonly List<ILoginAction> _loginActions = new();
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly IShortcutHandler _shortcutHandler;

    /// <param name="shortcutHandler">Opens the app shortcuts; without one, none is opened.</param>
    public ActionCenter(UserActionLifeCycleLogic userActionLifeCycleLogic, IShortcutHandler? shortcutHandler = null)
    {
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _userActionLifeCycleLogic.OnPendingUserActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
        _shortcutHandler = shortcutHandler ?? new DummyShortcutHandler();
        // A link the handler passes on is opened by the interface.
        _shortcutHandler.WeblinkActivated += SendWeblink;
        AppShortcutStore.OnAppShortcutLaunched += (_, _, _) => OnSendCurrentState?.Invoke();
    }

    public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event SamlLinkDelegate OnSendSamlLink;
    public event Action OnSendCurrentState;

    public AppShortcutStore AppShortcutStore { get; } = new();

    public List<IAction> GetPendingConsumerActions()
    {
        var actions = new List<IAction>();
        lock (_lock)
        {
            actions.AddRange(_loginActions);
        }

        actions.AddRange(_userActionLifeCycleLogic.GetPendingUserActions());
        return actions;
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_lock)
        {
            var loginAction = _loginActions.Find(action => action.Id == id);
            if (loginAction != null)
            {
                return loginAction;
            }
        }

        return _userActionLifeCycleLogic.GetUserActionFromId(id);
    }

    public bool TriggerApp(string id)
    {
        var triggered = AppShortcutStore.Trigger(id, _shortcutHandler);
        OnSendCurrentState?.Invoke();
        return triggered;
    }

    public Task ProcessUserActionAsync(IUserAction action)
    {
        return _userActionLifeCycleLogic.ProcessAsync(action);
    }

    public Task RequestNewInputAsync(ILoginAction action)
    {
        lock (_lock)
        {
            if (!_loginActions.Contains(action))
            {
                _loginActions.Add(action);
            }
        }

        return NotifyOnPendingConsumerActionsUpdatedAsync();
    }

    public Task RemoveRequestAsync(ILoginAction action, bool notify)
    {
        bool removed;
        lock (_lock)
        {
            removed = _loginActions.Remove(action);
        }

        return removed && notify ? NotifyOnPendingConsumerActionsUpdatedAsync() : Task.CompletedTask;
    }

    public void ResetLoginActionProcessing()
    {
        lock (_lock)
        {
            foreach (var loginAction in _loginActions)
            {
                loginAction.Processing = false;
            }
        }

        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// Asks the interface to open the SAML login page.
    /// </summary>
    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        Log.Debug("Send SAML link to the interface.");
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }

    private Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        return AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);
    }
}
