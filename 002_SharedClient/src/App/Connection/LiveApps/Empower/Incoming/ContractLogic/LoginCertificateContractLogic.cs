/*
 * Handles the Empower request that picks a certificate for a certificate login. It sets the
 * thumbprint from the contract on the waiting CertificateLoginAction and submits it. It answers
 * with an error when no such login is waiting or the thumbprint matched nothing.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Logs in with the certificate the UI chose.
/// </summary>
public class LoginCertificateContractLogic : EmpowerContractLogic<LoginCertificateContract>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginCertificateContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (loginAction is not CertificateLoginAction certificateLoginAction)
        {
            return EmpowerJsonRpcResult.CreateError("No certificate login is waiting for input.");
        }

        certificateLoginAction.SetCertificateThumbprint(contract.Thumbprint);
        // SelectedCertificate is read after the thumbprint is set, so null means no certificate
        // matched and nothing is submitted.
        if (certificateLoginAction.SelectedCertificate == null)
        {
            return EmpowerJsonRpcResult.CreateError("No such certificate.");
        }

        await certificateLoginAction.SubmitWithProcessingAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
