using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Cancels the app shortcut the user started.
/// </summary>
public class AppCancelledContractLogic : EmpowerContractLogic<AppCancelledContract>
{
    public AppCancelledContractLogic(AppCancelledContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The triggered app (without an id, the only one) is no longer waited for: it leaves the
    /// state's triggered apps and its launch is not reported.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(AppCancelledContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (!statusProvider.AppShortcutStore.Cancel(contract.Id))
        {
            return EmpowerJsonRpcResult.CreateError(contract.Id == null ? "Not exactly one app is triggered." : $"No triggered app '{contract.Id}'.");
        }

        statusProvider.SendCurrentState();
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
