namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells the user that the password expires soon.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    private const string FixedId = "password-expiration";

    public PasswordExpirationAction(string message, DateTimeOffset? expires)
        : base(FixedId, message)
    {
        Expires = expires;
    }

    /// <summary>
    /// When the password expires; null when the controller did not say.
    /// </summary>
    public DateTimeOffset? Expires { get; }
}
