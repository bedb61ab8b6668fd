using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sends the UI the client's current state again, so that it shows what the session now holds.
/// </summary>
public class GetEntitlementsContractLogic : EmpowerContractLogic<EmptyContract>
{
    public GetEntitlementsContractLogic(EmptyContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        statusProvider.SendCurrentState();
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
