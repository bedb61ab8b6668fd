using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the external (SAML) login of the pending login action.
/// </summary>
public class LoginSamlContractLogic : EmpowerContractLogic<LoginSamlContract>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginSamlContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (loginAction is not ExternalLoginAction externalLoginAction)
        {
            return EmpowerJsonRpcResult.CreateError("No external login is waiting for input.");
        }

        // The login page goes back to the UI connection that asked for it.
        externalLoginAction.LiveAppInstance = contract.LiveAppInstance;
        externalLoginAction.SwitchUser = contract.SwitchUser;
        await externalLoginAction.SubmitWithProcessingAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
