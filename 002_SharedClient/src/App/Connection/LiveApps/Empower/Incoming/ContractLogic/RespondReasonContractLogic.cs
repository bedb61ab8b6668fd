/*
 * Answers a pending reason request with the text the user gave. The action found by Id must be a
 * ReasonAction. It receives the reason, is flagged as processing and is passed to the action
 * center, and the reply is true once processing returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a user action with the reason the user gave.
/// </summary>
public class RespondReasonContractLogic : EmpowerContractLogic<RespondReasonContract>
{
    public RespondReasonContractLogic(RespondReasonContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondReasonContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (actionCenter?.GetUserActionFromId(contract.Id!) is not ReasonAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No reason request is waiting for an answer.");
        }

        // A null reason is stored as an empty string. For example, a contract without a reason
        // yields Reason "".
        action.Reason = contract.Reason ?? "";
        action.Processing = true;
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
