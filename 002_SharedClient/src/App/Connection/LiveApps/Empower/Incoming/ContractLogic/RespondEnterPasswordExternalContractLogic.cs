/*
 * Answers a pending request to log in through the external identity provider. No value is copied
 * from the contract. The action is only checked by type, flagged as processing and handed to the
 * action center, and the reply is true after processing returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a request for the password through the external identity provider.
/// </summary>
public class RespondEnterPasswordExternalContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // A null action center, an unknown id or an action of another kind all fail the pattern
        // and return the web login error.
        if (actionCenter?.GetUserActionFromId(contract.Id!) is not EnterPasswordExternalAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No web login request is waiting for an answer.");
        }

        action.Processing = true;
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
