namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The login step that sets up a second factor: shows the new secret or waits for a push
/// approval, and takes the user's first code.
/// </summary>
public class OnBoardingOtpAction : OnboardingLoginAction
{
    /// <summary>
    /// The authenticator app secret to register; null for a push.
    /// </summary>
    public string Secret { get; set; }

    /// <summary>
    /// The secret as a base64 barcode image; null when there is none.
    /// </summary>
    public string Barcode { get; set; }

    /// <summary>
    /// True when the second factor is a push to the user's device.
    /// </summary>
    public bool Push { get; set; }

    /// <summary>
    /// True while a push waits for the user's approval.
    /// </summary>
    public bool WaitingPush { get; set; }

    /// <summary>
    /// The code the user typed.
    /// </summary>
    public string Otp { get; set; }
}
