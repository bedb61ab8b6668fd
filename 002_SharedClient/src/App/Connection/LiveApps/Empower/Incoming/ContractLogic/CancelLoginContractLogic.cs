/*
 * Handles the Empower request that cancels the login waiting for input, by awaiting that login
 * action's CancelAsync and answering true once it completes.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Cancels the login that waits for input.
/// </summary>
public class CancelLoginContractLogic : EmpowerContractLogic<EmptyContract>
{
    public CancelLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // With no login action there is nothing to cancel, so an error is returned instead of
        // true.
        if (loginAction == null)
        {
            return EmpowerJsonRpcResult.CreateError("No login is waiting for input.");
        }

        // Exceptions from CancelAsync are not caught here.
        await loginAction.CancelAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
