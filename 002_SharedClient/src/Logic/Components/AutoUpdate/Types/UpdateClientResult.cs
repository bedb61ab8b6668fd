namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// A new state of a client update, with what is needed to start it once it is complete.
/// </summary>
public class UpdateClientResult
{
    public UpdateClientState State { get; set; }

    /// <summary>
    /// Starts the installation; set when the state is Complete.
    /// </summary>
    public StartUpdatingDelegate StartUpdateAction { get; set; }

    /// <summary>
    /// Where the user can get the new version by hand.
    /// </summary>
    public string UpdateLink { get; set; }

    /// <summary>
    /// True when the desktop's software center can install the new version.
    /// </summary>
    public bool IsUpgradableGnomeSoftware { get; set; }
}
