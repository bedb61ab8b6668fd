namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller gives for setting up or answering a second factor.
/// </summary>
public interface IOtpSeed
{
}
