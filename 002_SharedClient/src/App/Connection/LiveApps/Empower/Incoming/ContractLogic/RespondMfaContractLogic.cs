using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor user action with its one-time code.
/// </summary>
public class RespondMfaContractLogic : EmpowerContractLogic<RespondMfaContract>
{
    public RespondMfaContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondMfaContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        var action = actionCenter?.GetUserActionFromId(contract.Id!);
        switch (action)
        {
            case RemedyOtpAction remedy:
                remedy.Pin = contract.Pin ?? "";
                break;
            case RenewalMfaAction renewal:
                renewal.Pin = contract.Pin ?? "";
                break;
            default:
                return EmpowerJsonRpcResult.CreateError("No second factor is waiting for an answer.");
        }

        action!.Processing = true;
        await actionCenter!.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
