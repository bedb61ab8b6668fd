/*
 * Handles a remove-profile request by finding the profile whose ExtractedId equals the contract's
 * Profile. It removes that profile from the setup logic, then drops the credentials stored under
 * the same id, and replies true. If no profile matches, it replies with an error that names the
 * requested id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Removes the profile the UI names from the setup, with its stored credentials.
/// </summary>
public class RemoveProfileContractLogic : EmpowerContractLogic<SetProfileContract>
{
    public RemoveProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // The match is exact on ExtractedId. When several profiles share an id, only the first one
        // listed is removed.
        var profile = statusProvider.SetupLogic.ListProfiles().FirstOrDefault(p => p.ExtractedId == contract.Profile);
        if (profile == null)
        {
            return EmpowerJsonRpcResult.CreateError($"No profile '{contract.Profile}'.");
        }

        statusProvider.SetupLogic.RemoveProfileAsync(profile);
        // Credentials are keyed by the same ExtractedId that found the profile, so both steps act
        // on one id.
        statusProvider.RemoveStoredCredentials(profile.ExtractedId);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
