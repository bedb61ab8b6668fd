using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the session factory makes for one session: its tokens and certificates, its controller
/// link and its user actions, and the ways to make the rest once the login needs it.
/// </summary>
public class SessionParts
{
    public required TokenProvider TokenProvider { get; init; }

    public required CertificateProvider CertificateProvider { get; init; }

    public required ControllerLoginApi ControllerLoginApi { get; init; }

    /// <summary>
    /// The status of the session's sites, shared by its controller logic and its VPN driver link.
    /// </summary>
    public required SiteStatusProvider SiteStatusProvider { get; init; }

    public required UserActionLifeCycleLogic UserActionLifeCycleLogic { get; init; }

    public required ActionCenter ActionCenter { get; init; }

    /// <summary>
    /// True when the login may be tried without the user first.
    /// </summary>
    public required Func<bool> ShouldAutoLogin { get; init; }

    /// <summary>
    /// Makes the controller logic of a logged-in session; its logout reaches the session.
    /// </summary>
    public required Func<Profile, LogoutDelegate, ControllerLogic> CreateControllerLogic { get; init; }

    /// <summary>
    /// Makes the login step of a second factor the controller asks a new device for.
    /// </summary>
    public required Func<LoginData, ILoginHandler> CreateOnBoardingHandler { get; init; }

    public required Action SendCurrentState { get; init; }

    /// <summary>
    /// Makes the sites part of a logged-in session: the VPN driver link, gateways and remedies.
    /// </summary>
    public Func<Profile, Sites.SitesLogic>? CreateSitesLogic { get; init; }
}
