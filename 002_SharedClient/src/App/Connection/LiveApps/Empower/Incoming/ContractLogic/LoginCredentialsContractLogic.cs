using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Logs in with user name and password.
/// </summary>
public class LoginCredentialsContractLogic : EmpowerContractLogic<LoginCredentialsContract>
{
    /// <summary>
    /// The app settings' key that the password is kept under once it leaves the contract.
    /// </summary>
    private readonly string _cryptoKey;

    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : base(contract)
    {
        _cryptoKey = cryptoKey;
    }

    protected override EmpowerJsonRpcResult Process(LoginCredentialsContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new NotImplementedException("issue 7");
    }
}
