/*
 * Answers a pending second factor with a one-time code. The action found by Id must be a
 * RemedyOtpAction or a RenewalMfaAction. Either kind gets the contract's Pin, is flagged as
 * processing and goes to the action center. Any other result, including none, gives the stored
 * error text.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor user action with its one-time code.
/// </summary>
public class RespondMfaContractLogic : EmpowerContractLogic<RespondMfaContract>
{
    /// <summary>
    /// Error text for the case where no matching action is found. The public constructor supplies
    /// the default text, and derived classes pass their own through the protected constructor.
    /// </summary>
    private readonly string _noActionError;

    public RespondMfaContractLogic(RespondMfaContract contract) : this(contract, "No second factor is waiting for an answer.")
    {
    }

    /// <param name="noActionError">The error when no second factor waits for this answer.</param>
    protected RespondMfaContractLogic(RespondMfaContract contract, string noActionError) : base(contract)
    {
        _noActionError = noActionError;
    }

    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(RespondMfaContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        // This is null when the action center is missing or the id is unknown. A null value falls
        // through to the default branch and the error.
        var action = actionCenter?.GetUserActionFromId(contract.Id!);
        switch (action)
        {
            case RemedyOtpAction remedy:
                remedy.Pin = contract.Pin ?? "";
                break;
            case RenewalMfaAction renewal:
                renewal.Pin = contract.Pin ?? "";
                break;
            default:
                return EmpowerJsonRpcResult.CreateError(_noActionError);
        }

        // The null-forgiving operators hold here because only the two matched cases reach this
        // line. A type match implies that both the action and the action center were non-null.
        action!.Processing = true;
        await actionCenter!.ProcessUserActionAsync(action).ConfigureAwait(false);
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
