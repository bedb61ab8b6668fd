using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Applies the profile configuration the controller sent.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new NotImplementedException("issue 6");
    }
}
