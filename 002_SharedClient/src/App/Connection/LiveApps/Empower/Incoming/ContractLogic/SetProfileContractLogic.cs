/*
 * Switches to the profile the UI named, identified by its id, through the status provider. A null
 * or empty id is rejected first.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Switches to the profile the UI chose.
/// </summary>
public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
{
    public SetProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // Only null and empty ids are rejected here. An unknown but non-empty id still reaches
        // SwitchProfile, and the reply is true.
        if (string.IsNullOrEmpty(contract.Profile))
        {
            return EmpowerJsonRpcResult.CreateError("No profile given.");
        }

        statusProvider.SwitchProfile(contract.Profile);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
