using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges the message of the day.
/// </summary>
public class RespondMotdContractLogic : EmpowerContractLogic<MessageOfTheDayContract>
{
    public RespondMotdContractLogic(MessageOfTheDayContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(MessageOfTheDayContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        throw new NotImplementedException("issue 7");
    }
}
