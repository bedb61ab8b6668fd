using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sends the UI the current state again, which carries the session's entitlements.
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
