using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Deactivates a user action profile.
/// </summary>
public class DeactivateActionContractLogic : EmpowerContractLogic<UserActionContract>
{
    public DeactivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user turned the action down; only an action that waits for an answer can be.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UserActionContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (actionCenter?.GetUserActionFromId(contract.Id) is not ProcessingAction action)
        {
            return EmpowerJsonRpcResult.CreateError($"No user action '{contract.Id}' to deactivate.");
        }

        await action.CancelAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
