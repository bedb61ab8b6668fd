using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Records the user's approval in the setup.
/// </summary>
public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
{
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Completes once the setup logic has run the approval on its next tick.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(VerifyUserApprovalContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
