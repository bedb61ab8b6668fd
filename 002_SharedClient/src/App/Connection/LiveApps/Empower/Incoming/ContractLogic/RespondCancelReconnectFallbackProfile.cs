using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stays on the fallback profile instead of reconnecting.
/// </summary>
public class RespondCancelReconnectFallbackProfile : EmpowerContractLogic<RespondGenericContract>
{
    public RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The completed failover is taken note of, so it is not offered again.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        statusProvider.ClearCollectiveFailoverJustCompleted();
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
