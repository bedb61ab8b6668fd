/*
 * Sends a pending login back to its login step. The login action is taken from the status provider
 * by the contract's Id, or otherwise from the login action passed in. It is then resubmitted with
 * goToLogin set, and the reply is true after the submit completes.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Goes back from a step of a login to the login itself.
/// </summary>
public class RespondUserActionBackLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondUserActionBackLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // The id lookup goes through the status provider, not the action center. Each source
        // counts only if it is a LoginAction, so other ILoginAction types give the error.
        var action = statusProvider.GetUserActionFromId(contract.Id) as LoginAction ?? loginAction as LoginAction;
        if (action == null)
        {
            return EmpowerJsonRpcResult.CreateError("No login is waiting for input.");
        }

        await action.SubmitWithLinksAsync(goToLogin: true).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
