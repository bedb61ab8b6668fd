namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A new authenticator app secret for the user to register, as text, as a barcode image and as an
/// otpauth link.
/// </summary>
public class SecretOtp(string secret, string? barcode, string? otpAuthUrl, string? inputType) : IOtpSeed
{
    public string Secret { get; } = secret;

    /// <summary>
    /// The barcode as a base64 image; null when the controller sends none.
    /// </summary>
    public string? Barcode { get; } = barcode;

    public string? OtpAuthUrl { get; } = otpAuthUrl;

    /// <summary>
    /// What the user types, as the controller names it.
    /// </summary>
    public string? InputType { get; } = inputType;
}
