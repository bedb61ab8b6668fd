/*
 * Checks a controller URL by running the URL formatter's controller-URL validation against the
 * status provider's admin-controlled profiles. The formatted output is discarded, so nothing is
 * stored.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Checks a controller URL without making a profile of it.
/// </summary>
public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract>
{
    public ValidateUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(UrlContract contract, ILoginAction? loginAction, StatusProvider statusProvider, IActionCenterSession? actionCenter)
    {
        try
        {
            // Only a UrlException becomes an error reply, carrying its user-friendly text. Any
            // other exception propagates out of this method.
            UrlFormatter.ValidateControllerUrl(contract.Url, statusProvider.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            return EmpowerJsonRpcResult.CreateError(e.UserFriendlyError);
        }

        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
