/*
 * Answers a pending second factor by push verification. No value is copied from the contract. A
 * RemedyOtpAction or RenewalMfaAction is flagged as processing and handed to the action center,
 * and the reply is true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor user action with a push verification.
/// </summary>
public class RespondMfaPushContractLogic : EmpowerContractLogic<UserActionContract>
{
    public RespondMfaPushContractLogic(UserActionContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UserActionContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        var action = actionCenter?.GetUserActionFromId(contract.Id!);
        // The pattern also fails for null, so a missing action center or an unknown id returns the
        // error. Past this check, the action is known to be non-null.
        if (action is not (RemedyOtpAction or RenewalMfaAction))
        {
            return EmpowerJsonRpcResult.CreateError("No second factor is waiting for an answer.");
        }

        action.Processing = true;
        await actionCenter!.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
