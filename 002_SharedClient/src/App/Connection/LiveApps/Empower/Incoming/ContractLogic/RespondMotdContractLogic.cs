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

    /// <summary>
    /// The user read the message of the day: it is answered, which takes it away.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(MessageOfTheDayContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (actionCenter?.GetUserActionFromId(contract.Id) is not MessageOfTheDayAction action)
        {
            return EmpowerJsonRpcResult.CreateError($"No message of the day '{contract.Id}'.");
        }

        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
