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

    protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new NotImplementedException("issue 7");
    }
}
