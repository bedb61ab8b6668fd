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

    protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new NotImplementedException("issue 7");
    }
}
