using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Applies the profile configuration the controller sent.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Completes once the setup logic has applied the stored configuration on its next tick.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        if (statusProvider.GetUserActionFromId(contract.Id) is not ProfileConfigurationUpdateAction action)
        {
            return EmpowerJsonRpcResult.CreateError($"No profile configuration update '{contract.Id}'.");
        }

        await action.ApplyProfileConfiguration().ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
