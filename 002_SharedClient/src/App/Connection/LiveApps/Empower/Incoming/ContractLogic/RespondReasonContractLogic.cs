using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a user action with the reason the user gave.
/// </summary>
public class RespondReasonContractLogic : EmpowerContractLogic<RespondReasonContract>
{
    public RespondReasonContractLogic(RespondReasonContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(RespondReasonContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new NotImplementedException("issue 8");
    }
}
