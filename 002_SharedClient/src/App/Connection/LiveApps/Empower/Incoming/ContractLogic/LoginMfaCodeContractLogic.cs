using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the one-time code of the second factor of the login.
/// </summary>
public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
{
    public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Gives the waiting second factor the code the user typed.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginMfaCodeContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction otpAction)
        {
            return EmpowerJsonRpcResult.CreateError("No second factor is waiting for a code.");
        }

        otpAction.Otp = contract.Pin;
        await otpAction.SubmitWithLinksAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
