using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the push verification of the second factor of the login.
/// </summary>
public class LoginMfaPushContractLogic : EmpowerContractLogic<EmptyContract>
{
    public LoginMfaPushContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Starts the push of the waiting second factor; the login goes on once it is approved.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction { Push: true } otpAction)
        {
            return EmpowerJsonRpcResult.CreateError("No second factor is waiting for a push.");
        }

        _ = otpAction.SubmitWithLinksAsync();
        await Task.CompletedTask.ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
