/*
 * Handles an incoming Empower request that carries a keep-credentials flag. Process copies the
 * flag into the status provider and answers with a result of true. The login action and action
 * center it receives are not used.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic : EmpowerContractLogic<SetKeepCredentialsContract>
{
    public SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetKeepCredentialsContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetKeepCredentials(contract.KeepCredentials);
        // This method has no failure path, so the reply is always true.
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
