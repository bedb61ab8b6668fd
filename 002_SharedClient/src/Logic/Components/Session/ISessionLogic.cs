using Shared.Base.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The logic of one profile's session: login, controller, VPN driver and user actions.
/// </summary>
public interface ISessionLogic : IAsyncDisposable
{
    Profile Profile { get; }

    /// <summary>
    /// When the session last found all its sites unavailable; MinValue when it never did.
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }

    ConnectionStatus ConnectionStatus { get; }

    bool IsSuspended { get; }

    IActionCenter? ActionCenter { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    ControllerDefinedClientSettings? ClientSettings { get; }

    string? HelpUrl { get; }

    Task ProcessAsync(Time currentTime);

    Task SuspendAsync(bool logout);

    void Resume();

    void Logout(bool removeCredentials, ErrorMessage? errorMessage);

    bool IsLicenseExpiredErrorMessage();

    void ClearLoginErrorMessage();

    void ResetAllSitesDownTimeStamp();

    void PortalBannerShown();

    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);

    Task AbortPendingUserActionsAsync(Type actionType);

    /// <summary>
    /// The session's sites as a service's status report shows them: each site of its
    /// configuration with the driver's state and gateway, and its entitlements.
    /// </summary>
    IReadOnlyList<SiteDetails> SiteDetails => [];

    /// <summary>
    /// Writes what the session knows into the folder of a log package.
    /// </summary>
    void LogExtraInfo(string directory);
}
