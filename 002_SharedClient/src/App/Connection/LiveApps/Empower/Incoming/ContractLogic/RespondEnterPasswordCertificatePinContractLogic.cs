/*
 * Answers a pending certificate password request that needs a PIN. It finds the action by Id,
 * copies the contract's PIN into it, marks it as processing and passes it to the action center. It
 * replies true after processing finishes.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a request for the password with the certificate and its PIN.
/// </summary>
public class RespondEnterPasswordCertificatePinContractLogic : EmpowerContractLogic<RespondCertificatePinContract>
{
    public RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondCertificatePinContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (actionCenter?.GetUserActionFromId(contract.Id!) is not EnterPasswordCertificatePinAction action)
        {
            return EmpowerJsonRpcResult.CreateError("No certificate request is waiting for an answer.");
        }

        // A null PIN becomes an empty string, so the action never holds null, and the PIN is set
        // before Processing is raised. Example: a contract without a pin field yields Pin "".
        action.Pin = contract.Pin ?? "";
        action.Processing = true;
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
