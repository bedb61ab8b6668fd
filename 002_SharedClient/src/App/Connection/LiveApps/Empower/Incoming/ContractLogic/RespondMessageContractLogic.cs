/*
 * Handles the UI's acknowledgement of a displayed message by looking up the user action with the
 * contract's id in the session and having that session process it, but only when it is a
 * DisplayMessageAction; anything else becomes an error result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges a message shown to the user.
/// </summary>
public class RespondMessageContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondMessageContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user read the message: it is answered, which takes it away.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // A null session, an unknown id or an action of another type all fail this pattern, so
        // actionCenter is known non-null after it.
        if (actionCenter?.GetUserActionFromId(contract.Id) is not DisplayMessageAction action)
        {
            return EmpowerJsonRpcResult.CreateError($"No message '{contract.Id}'.");
        }

        // The same session that found the action processes it, and success is reported only after
        // that completes.
        await actionCenter.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
