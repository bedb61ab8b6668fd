using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Cancels the app shortcut the user started.
/// </summary>
public class AppCancelledContractLogic : EmpowerContractLogic<AppCancelledContract>
{
    public AppCancelledContractLogic(AppCancelledContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(AppCancelledContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new NotImplementedException("issue 8");
    }
}
