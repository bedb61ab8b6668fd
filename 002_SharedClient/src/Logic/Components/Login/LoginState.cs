namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The next step of a login: show the login, process the user's input, back to setup, logging in
/// with a token, or on-boarding a second factor.
/// </summary>
public enum LoginState
{
    Login,
    NeedsProcessing,
    Setup,
    LoggingIn,
    OnBoardingOtp,
}
