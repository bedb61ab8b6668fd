using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user action logic to show a password expiration warning.
/// </summary>
public class PasswordWarningConsumable(string message, DateTimeOffset? expires) : IConsumable
{
    public string Message { get; } = message;

    public DateTimeOffset? Expires { get; } = expires;

    public override string ToString() => $"[PasswordWarning: Expires '{Expires}']";
}
