/*
 * Handles the Empower request that carries a certificate PIN. On the waiting
 * CertificateLoginAction it either marks the PIN entry as cancelled or stores the PIN, then
 * submits the action in both cases.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Security;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the PIN of the chosen certificate, or cancels its entry.
/// </summary>
public class LoginCertificatePinContractLogic : EmpowerContractLogic<LoginCertificateContract>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginCertificateContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (loginAction is not CertificateLoginAction certificateLoginAction)
        {
            return EmpowerJsonRpcResult.CreateError("No certificate login is waiting for input.");
        }

        // CancelPin takes precedence, and any Pin sent with it is ignored.
        if (contract.CancelPin)
        {
            certificateLoginAction.SetCancelPin();
        }
        else
        {
            // The string is copied into a SecureString one character at a time; a null Pin gives
            // an empty SecureString, which is still submitted.
            var pin = new SecureString();
            foreach (var c in contract.Pin ?? string.Empty)
            {
                pin.AppendChar(c);
            }

            certificateLoginAction.Pin = pin;
        }

        await certificateLoginAction.SubmitWithProcessingAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
