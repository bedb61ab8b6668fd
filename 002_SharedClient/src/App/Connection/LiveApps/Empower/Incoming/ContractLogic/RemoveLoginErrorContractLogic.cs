/*
 * Handles the Empower request that dismisses a login error: it clears the error message on the
 * waiting login action, if there is one, then resends the current state and answers true.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Clears the error shown with the login that waits for input.
/// </summary>
public class RemoveLoginErrorContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RemoveLoginErrorContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // With no login waiting, only the state is resent.
        if (loginAction != null)
        {
            loginAction.ErrorMessage = null;
        }

        // The state is sent even when nothing changed, so the UI receives it again.
        statusProvider.SendCurrentState();
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
