/*
 * Answers a pending certificate-based password request. It looks up the user action by the
 * contract's Id in the action center, marks it as processing and hands it back to the action
 * center to carry out. It replies true once that call completes.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a request for the password with the certificate.
/// </summary>
public class RespondEnterPasswordCertificateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // A missing action center, an unknown id and an action of another type all fail this
        // pattern and get the same error.
        if (actionCenter?.GetUserActionFromId(contract.Id!) is not EnterPasswordCertificateAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No certificate request is waiting for an answer.");
        }

        action.Processing = true;
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
