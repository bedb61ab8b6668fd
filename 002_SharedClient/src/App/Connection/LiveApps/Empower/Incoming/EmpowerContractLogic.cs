using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// The work one UI call does with its contract. A subclass overrides Process, or ProcessAsync
/// when the work has to wait.
/// </summary>
public abstract class EmpowerContractLogic<T>
{
    private readonly T _contract;

    protected EmpowerContractLogic(T contract)
    {
        _contract = contract;
    }

    internal Task<EmpowerJsonRpcResult> ProcessContractAsync(ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        return ProcessAsync(_contract, loginAction, statusProvider, actionCenter);
    }

    /// <summary>
    /// The login action is the first pending one, null when no login waits for input; the action
    /// center is the current session's, null without a session.
    /// </summary>
    protected virtual Task<EmpowerJsonRpcResult> ProcessAsync(T contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        return Task.FromResult(Process(contract, loginAction, statusProvider, actionCenter));
    }

    protected virtual EmpowerJsonRpcResult Process(T contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new InvalidOperationException($"{GetType().Name} overrides neither Process nor ProcessAsync.");
    }
}
