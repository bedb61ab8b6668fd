using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway asks for a second factor; the answer goes to the controller, whose new claims token
/// then opens the gateway's session further.
/// </summary>
public class RemedyOtpAction : UserAction
{
    public RemedyOtpAction(string id, string message, RemedyProperties remedyProperties, IOtpSeed otpSeed, string groupId)
        : base(id, message, groupId: groupId)
    {
        RemedyProperties = remedyProperties;
        OtpSeed = otpSeed;
    }

    public RemedyProperties RemedyProperties { get; }

    public IOtpSeed OtpSeed { get; }

    /// <summary>
    /// True for a push to the user's device, which needs no code.
    /// </summary>
    public bool Push => OtpSeed is PushOtp;

    /// <summary>
    /// The code the user typed; never logged.
    /// </summary>
    public string Pin { get; set; }

    public override string ToString() => $"RemedyOtp '{Id}' for {RemedyProperties}, Message: {Message}, Pin: ***";
}
