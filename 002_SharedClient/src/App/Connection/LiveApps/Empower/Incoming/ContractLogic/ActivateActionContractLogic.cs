/*
 * Handles the Empower request that runs a user action chosen by its id. The action center looks
 * the action up; a ProcessingAction is submitted with processing, and any other action is passed
 * back to the action center to process.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Activates a user action profile.
/// </summary>
public class ActivateActionContractLogic : EmpowerContractLogic<UserActionContract>
{
    public ActivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user chose the action: one that waits for an answer gets it, others go to the handlers.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UserActionContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // A missing action center also yields null, so it gets the same unknown-id error.
        var action = actionCenter?.GetUserActionFromId(contract.Id);
        switch (action)
        {
            case null:
                return EmpowerJsonRpcResult.CreateError($"No user action '{contract.Id}'.");
            case ProcessingAction processingAction:
                await processingAction.SubmitWithProcessingAsync().ConfigureAwait(false);
                break;
            default:
                // actionCenter is non-null here, because a non-null action can only have come from
                // it.
                await actionCenter!.ProcessUserActionAsync(action).ConfigureAwait(false);
                break;
        }

        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
