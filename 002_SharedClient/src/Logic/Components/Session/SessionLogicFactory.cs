using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Creates the session logic of a profile.
/// </summary>
public class SessionLogicFactory
{
    public virtual Task<ISessionLogic> CreateAsync(Profile profile)
    {
        throw new NotImplementedException("issue 7");
    }
}
