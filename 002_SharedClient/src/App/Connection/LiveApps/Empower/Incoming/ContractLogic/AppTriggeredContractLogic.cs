using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the app shortcut the user chose.
/// </summary>
public class AppTriggeredContractLogic : EmpowerContractLogic<AppTriggeredContract>
{
    public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The app of that name among the session's app shortcuts is launched with the mode's shortcut
    /// handler; the state shows it triggered until the launch ends.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(AppTriggeredContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (contract.Id == null || actionCenter == null || !actionCenter.TriggerApp(contract.Id))
        {
            return EmpowerJsonRpcResult.CreateError($"No app '{contract.Id}'.");
        }

        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
