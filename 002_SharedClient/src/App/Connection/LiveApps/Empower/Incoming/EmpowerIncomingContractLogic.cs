using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the contract logic of the UI's calls against the status provider, and passes the
/// connector's lifecycle calls on to it.
/// </summary>
public class EmpowerIncomingContractLogic
{
    private readonly StatusProvider _statusProvider;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    /// <summary>
    /// Gives the logic the login that waits for input, if any, and the current session's action
    /// center; the answer is the logic's result.
    /// </summary>
    public async Task<object> ContractResponseAsync<T>(EmpowerContractLogic<T> contractLogic)
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().OfType<ILoginAction>().FirstOrDefault();
        var actionCenter = _statusProvider.ActionCenter as IActionCenterSession;

        return await contractLogic.ProcessContractAsync(loginAction, _statusProvider, actionCenter).ConfigureAwait(false);
    }

    /// <summary>
    /// A logout asked for by the user keeps the stored credentials.
    /// </summary>
    public void Logout()
    {
        _statusProvider.Logout(false);
    }

    public Task SuspendAsync()
    {
        return _statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        _statusProvider.Resume();
    }

    public void Shutdown()
    {
        _statusProvider.Shutdown();
    }
}
