using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Passes what the UI tells of its system on to the status provider.
/// </summary>
public class SetSystemInformationContractLogic : EmpowerContractLogic<SetSystemInformationContract>
{
    public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetSystemInformationContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // The UI sends no version, so none is passed on.
        statusProvider.SetSystemInformation(contract.Locale, contract.Os, null, contract.DeviceId, contract.Browser, contract.Host);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
