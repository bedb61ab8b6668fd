using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Finds, downloads and starts a new client version.
/// </summary>
public interface IVersionUpdateLogic
{
    /// <summary>
    /// Raised with each new state of the update, so the interface can show its progress.
    /// </summary>
    event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    /// <summary>
    /// True when a downloaded version waits to be installed.
    /// </summary>
    bool HasPendingVersionUpdate();

    /// <summary>
    /// Starts installing the waiting version; on false the error says why it did not start.
    /// </summary>
    Task<(bool, ErrorMessage?)> StartUpdatingAsync();

    /// <summary>
    /// Asks for the version at the link; true when an update was started or is on its way.
    /// </summary>
    Task<bool> TriggerVersionUpdateAsync(string updateLink, bool forceUpdate);
}
