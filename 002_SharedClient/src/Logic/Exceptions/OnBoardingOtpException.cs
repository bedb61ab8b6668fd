namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller asks for a one-time password before it on-boards this device.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public string? OtpMessage { get; set; }

    public string? Username { get; set; }

    public OnBoardingOtpException() : base("A one-time password is required for on-boarding.")
    {
    }
}
