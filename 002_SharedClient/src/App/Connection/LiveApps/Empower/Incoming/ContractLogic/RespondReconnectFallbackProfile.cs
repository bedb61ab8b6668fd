using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Reconnects the profile of the group that was left for the fallback profile.
/// </summary>
public class RespondReconnectFallbackProfile : EmpowerContractLogic<RespondGenericContract>
{
    public RespondReconnectFallbackProfile(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The sessions of the group count as available again, and the group is selected anew, so the
    /// selection prefers the weighted profiles over the fallback.
    /// </summary>
    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (!statusProvider.IsSessionFallback())
        {
            return EmpowerJsonRpcResult.CreateError("The current profile is not the fallback profile.");
        }

        statusProvider.ClearCollectiveFailoverJustCompleted();
        statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        statusProvider.SetupLogic.RefreshSelectedProfile();
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
