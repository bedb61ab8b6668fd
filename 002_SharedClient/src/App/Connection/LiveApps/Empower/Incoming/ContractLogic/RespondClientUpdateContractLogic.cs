/*
 * Answers the UI's consent to a client update by asking the status provider to start updating, and
 * turns the returned tuple into the reply.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the client update the UI agreed to.
/// </summary>
public class RespondClientUpdateContractLogic : EmpowerContractLogic<EmptyContract>
{
    public RespondClientUpdateContractLogic(EmptyContract contract) : base(contract)
    {
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(EmptyContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // A true flag gives the result true. Otherwise the error carries the returned exception's
        // Message, which is null when no error object came back.
        var (started, errorMessage) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        return started
            ? EmpowerJsonRpcResult.CreateResult(true)
            : EmpowerJsonRpcResult.CreateError(errorMessage?.Message);
    }
}
