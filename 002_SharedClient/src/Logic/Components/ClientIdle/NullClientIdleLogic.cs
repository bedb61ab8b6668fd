using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Idle logic of a client that leaves sessions that are not current alone.
/// </summary>
public class NullClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        return Task.CompletedTask;
    }
}
