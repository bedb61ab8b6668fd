using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges a shortcut or profile the client cannot use.
/// </summary>
public class RespondUnsupportedShortcutContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user saw that the shortcut cannot be opened here; the handlers take the notice away.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        var action = actionCenter?.GetUserActionFromId(contract.Id);
        if (action == null)
        {
            return EmpowerJsonRpcResult.CreateError($"No user action '{contract.Id}'.");
        }

        await actionCenter!.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
