namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The second factor is set up already; the user only answers it.
/// </summary>
public class NoSeed(string? inputType) : IOtpSeed
{
    public string? InputType { get; } = inputType;
}
