using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user for a second factor while the claims token is renewed. The callbacks report the
/// outcome: success with the new authentication response, expiry of the first authentication,
/// failure, and a failover to another collective.
/// </summary>
public class RenewalMfaConsumable(
    string? otpMessage,
    Func<PostAuthenticationResponse, Task> onSuccessAsync,
    Action onAuthenticationExpired,
    Action onFailed,
    Func<Task> onFailoverAsync) : IConsumable
{
    public string? OtpMessage { get; } = otpMessage;

    public Func<PostAuthenticationResponse, Task> OnSuccessAsync { get; } = onSuccessAsync;

    public Action OnAuthenticationExpired { get; } = onAuthenticationExpired;

    public Action OnFailed { get; } = onFailed;

    public Func<Task> OnFailoverAsync { get; } = onFailoverAsync;

    public override string ToString() => $"[RenewalMfa: Message '{OtpMessage}']";
}
