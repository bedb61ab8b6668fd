using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The controller asks for a second factor while the session's claims token is renewed.
/// </summary>
public class RenewalMfaAction : UserAction
{
    public const string ActionId = "renewal-mfa";

    public RenewalMfaAction(string message, IOtpSeed otpSeed)
        : base(ActionId, message)
    {
        OtpSeed = otpSeed;
    }

    public IOtpSeed OtpSeed { get; }

    /// <summary>
    /// True for a push to the user's device, which needs no code.
    /// </summary>
    public bool Push => OtpSeed is PushOtp;

    /// <summary>
    /// The code the user typed; never logged.
    /// </summary>
    public string Pin { get; set; }

    public override string ToString() => $"RenewalMfa, Message: {Message}, Pin: ***";
}
