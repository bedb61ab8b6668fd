/*
 * Renews the session's login with its certificate. The RenewCertificateAction found by Id is
 * flagged as processing and handed to the action center without any value from the contract. The
 * reply is true after processing returns.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the session's login with its certificate.
/// </summary>
public class RespondRenewCertificateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondRenewCertificateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // The PIN variant matches this same action type, so either reply can answer a given
        // renewal. Any other type, or no action, gives the error.
        if (actionCenter?.GetUserActionFromId(contract.Id!) is not RenewCertificateAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No login renewal is waiting for an answer.");
        }

        action.Processing = true;
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
