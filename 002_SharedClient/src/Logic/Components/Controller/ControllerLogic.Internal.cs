using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    /// <summary>
    /// One pass of the token workflow: initialize the API, refresh or update the claims token,
    /// renew it through the user, update the entitlements and the VPN certificate, check the next
    /// CA and report the device claims, as the Should* checks decide.
    /// </summary>
    private Task InternalProcessAsync(Time currentTime)
    {
        throw new NotImplementedException("issue 7");
    }
}
