namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The session's login runs out: the user gives the password again to renew it.
/// </summary>
public class RenewCredentialsAction : UserAction
{
    public const string ActionId = "renew-credentials";

    public RenewCredentialsAction() : base(ActionId, null)
    {
    }

    /// <summary>
    /// Never logged.
    /// </summary>
    public string Password { get; set; }

    public override string ToString() => $"{Type} '{Id}', Password: ***";
}
