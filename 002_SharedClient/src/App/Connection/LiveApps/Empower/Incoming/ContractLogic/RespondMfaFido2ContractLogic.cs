/*
 * Starts a security-key answer to a pending second factor. It accepts the same two action types as
 * the code answer, but it sets their Pin to an empty string instead of taking a value from the
 * contract. It then flags the action as processing and hands it to the action center, replying
 * true afterwards.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the FIDO2 answer to a second-factor user action.
/// </summary>
public class RespondMfaFido2ContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondMfaFido2ContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        var action = actionCenter?.GetUserActionFromId(contract.Id!);
        switch (action)
        {
            case RemedyOtpAction remedy:
                // Any PIN left from an earlier answer is replaced by an empty string. Both action
                // kinds end up with Pin "" before processing.
                remedy.Pin = "";
                break;
            case RenewalMfaAction renewal:
                renewal.Pin = "";
                break;
            default:
                return EmpowerJsonRpcResult.CreateError("No second factor is waiting for a security key.");
        }

        action.Processing = true;
        // Only a matched case reaches this line, so the action center was non-null when the lookup
        // ran.
        await actionCenter!.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
