/*
 * Handles the Empower request to reload the certificate list: the waiting CertificateLoginAction
 * is flagged for refresh and submitted, and the contract's own fields are never read.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Reads the list of certificates of the certificate login again.
/// </summary>
public class LoginCertificateRefreshLogic : EmpowerContractLogic<LoginCertificateContract>
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginCertificateContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // Any other kind of login action, or none, gets an error and no refresh.
        if (loginAction is not CertificateLoginAction certificateLoginAction)
        {
            return EmpowerJsonRpcResult.CreateError("No certificate login is waiting for input.");
        }

        certificateLoginAction.Refresh = true;
        // The answer is true once the submit completes; its outcome is not inspected.
        await certificateLoginAction.SubmitWithProcessingAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
