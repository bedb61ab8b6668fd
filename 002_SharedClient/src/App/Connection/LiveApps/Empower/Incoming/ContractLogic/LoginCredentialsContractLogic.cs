using Shared.Cryptography;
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

    /// <summary>
    /// Fills the waiting password login and submits it; the login itself goes on in the session,
    /// and its outcome reaches the UI with the state.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(LoginCredentialsContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (loginAction is not CredentialsLoginAction credentialsLoginAction)
        {
            return EmpowerJsonRpcResult.CreateError("No password login is waiting.");
        }

        credentialsLoginAction.Username = contract.Username;
        credentialsLoginAction.Password = new SecureBytes(contract.Password ?? "");
        credentialsLoginAction.RememberMe = contract.RememberMe;
        credentialsLoginAction.UseStoredCredentials = contract.UseStoredCredentials;
        await credentialsLoginAction.SubmitWithLinksAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
