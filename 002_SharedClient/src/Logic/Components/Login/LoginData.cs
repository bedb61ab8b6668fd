using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What one login is done with, and what it collects for the user on the way.
/// </summary>
public class LoginData
{
    public LoginData(IdentityProvider identityProvider, ControllerUrl controllerUrl)
    {
        IdentityProvider = identityProvider;
        ControllerUrl = controllerUrl;
    }

    public IdentityProvider IdentityProvider { get; }

    public ControllerUrl ControllerUrl { get; }

    /// <summary>
    /// Notices the login brought, such as a password warning or a message of the day, to be
    /// shown once the login is done.
    /// </summary>
    public List<IConsumable> Consumables { get; } = new();

    /// <summary>
    /// The second factor to set up when the controller asks for on-boarding.
    /// </summary>
    public IOtpSeed OnBoardingOtpSeed { get; set; }

    /// <summary>
    /// Whether the controller makes the user stay signed in; null when it leaves it to the user.
    /// </summary>
    public bool? ForceKeepMeSignedIn { get; set; }
}
