namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A login request pushed to the user's device; with SendPassword the password goes along.
/// </summary>
public class PushOtp(bool sendPassword, int timeout) : OtpSeedWithTimeout(timeout)
{
    public bool SendPassword { get; } = sendPassword;
}
