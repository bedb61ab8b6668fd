using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the PIN of the FIDO2 second factor of the login.
/// </summary>
public class LoginMfaFido2PinContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
{
    public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Answers the waiting second factor with the security key.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginMfaCodeContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction otpAction)
        {
            return EmpowerJsonRpcResult.CreateError("No second factor is waiting for a security key.");
        }

        otpAction.Otp = contract.Pin;
        await otpAction.SubmitWithLinksAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
