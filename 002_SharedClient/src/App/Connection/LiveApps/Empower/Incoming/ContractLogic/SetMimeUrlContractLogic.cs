using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Makes a profile from a controller URL and selects it.
/// </summary>
public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Completes once the setup logic has made the profile on its next tick; a failure comes back
    /// as the result's error.
    /// </summary>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(UrlContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        try
        {
            await statusProvider.SetupLogic.CreateNewProfileAsync(contract.Url).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn($"Could not create a profile from '{contract.Url}': {e.Message}");
            return EmpowerJsonRpcResult.CreateError(e.Message);
        }

        if (contract.AutoLogin)
        {
            statusProvider.ShouldAutoLogin = true;
        }

        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
