using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic;

/// <summary>
/// One login attempt: where and how to log in, and what the login leaves for the user.
/// </summary>
public class LoginData(ControllerUrl controllerUrl, IdentityProvider identityProvider)
{
    public ControllerUrl ControllerUrl { get; } = controllerUrl;

    public IdentityProvider IdentityProvider { get; set; } = identityProvider;

    /// <summary>
    /// Messages and warnings to show once the login has finished.
    /// </summary>
    public List<IConsumable> Consumables { get; } = [];

    /// <summary>
    /// The seed of the second factor the controller asked for during on-boarding.
    /// </summary>
    public IOtpSeed? OnBoardingOtpSeed { get; set; }

    /// <summary>
    /// Set when the administrator forces keep-me-signed-in on or off.
    /// </summary>
    public bool? ForceKeepMeSignedIn { get; set; }
}
