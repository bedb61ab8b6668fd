using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// The update logic of a client without an update service: never has an update and never starts
/// one.
/// </summary>
public class NullVersionUpdateLogic : IVersionUpdateLogic
{
    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync
    {
        add { }
        remove { }
    }

    public bool HasPendingVersionUpdate()
    {
        return false;
    }

    public Task<(bool, ErrorMessage?)> StartUpdatingAsync()
    {
        return Task.FromResult<(bool, ErrorMessage?)>((false, new ErrorMessage(DisplayMessages.ClientUpdateServiceError)));
    }

    public Task<bool> TriggerVersionUpdateAsync(string updateLink, bool forceUpdate)
    {
        return Task.FromResult(false);
    }
}
