using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor user action with its one-time code.
/// </summary>
public class RespondMfaContractLogic : EmpowerContractLogic<RespondMfaContract>
{
    public RespondMfaContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondMfaContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (actionCenter?.GetUserActionFromId(contract.Id!) is not RemedyOtpAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No second factor is waiting for an answer.");
        }

        action.Pin = contract.Pin ?? "";
        action.Processing = true;
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
