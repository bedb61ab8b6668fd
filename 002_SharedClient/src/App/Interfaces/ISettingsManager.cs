namespace Shared.Client.App.Interfaces;

/// <summary>
/// The non-secret settings of the client, kept by the platform between runs.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// True when the client runs as a service without a user interface of its own.
    /// </summary>
    bool IsService { get; }

    /// <summary>
    /// True when the client serves a web interface, whose profiles come from the browser. Only
    /// the settings of a web client say so.
    /// </summary>
    bool IsWeb => false;

    /// <summary>
    /// Id of the profile selected last.
    /// </summary>
    string Profile { get; set; }

    bool AutoStart { get; set; }

    bool AutoSaml { get; set; }

    bool PinCaching { get; set; }

    bool NoIntroMessage { get; set; }

    /// <summary>
    /// True once the user has approved the client's use of the profiles.
    /// </summary>
    bool HasUserApproval { get; set; }

    /// <summary>
    /// CA fingerprints of the collectives whose administrators configure the profiles.
    /// </summary>
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    /// <summary>
    /// Controller URLs an installer set up as profiles, or null when there are none.
    /// </summary>
    List<string>? DefaultProfiles { get; }

    /// <summary>
    /// The controller URL an installer or the configurator stored, or null.
    /// </summary>
    Uri? ControllerUrl { get; }

    TimeoutSettings TimeoutSettings { get; }

    /// <summary>
    /// True while a downloaded client version waits to be installed.
    /// </summary>
    bool HasPendingVersionUpdate { get; set; }

    /// <summary>
    /// Removes the settings that a service side configuration replaces.
    /// </summary>
    void Wipe();
}
