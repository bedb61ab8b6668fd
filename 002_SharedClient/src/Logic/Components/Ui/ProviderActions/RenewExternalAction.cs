namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The session's login at the external identity provider runs out: the user logs in on the web
/// again to renew it.
/// </summary>
public class RenewExternalAction : UserAction
{
    public const string ActionId = "renew-external";

    public RenewExternalAction() : base(ActionId, null)
    {
    }
}
