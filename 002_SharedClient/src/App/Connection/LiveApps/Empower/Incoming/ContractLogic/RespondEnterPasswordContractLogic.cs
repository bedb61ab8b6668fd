/*
 * Answers a pending password request with the user's password. The action found by Id must be an
 * EnterPasswordCredentialsAction. It receives the password, is flagged as processing and is handed
 * to the action center, and the reply is true once that finishes.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a request for the password with the user's password.
/// </summary>
public class RespondEnterPasswordContractLogic : EmpowerContractLogic<RespondCredentialsContract>
{
    public RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondCredentialsContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (actionCenter?.GetUserActionFromId(contract.Id!) is not EnterPasswordCredentialsAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No password request is waiting for an answer.");
        }

        // A missing password is passed on as an empty string rather than null, and it is stored
        // before the action is flagged and processed.
        action.Password = contract.Password ?? "";
        action.Processing = true;
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
