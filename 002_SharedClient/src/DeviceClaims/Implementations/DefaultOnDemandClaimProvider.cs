using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Answers the on-demand claims of a device that has no services or registry to ask: nothing
/// runs and nothing exists. Platforms override what they can answer.
/// </summary>
public class DefaultOnDemandClaimProvider
{
    public virtual bool ServiceRunning(string serviceName)
    {
        return false;
    }

    public virtual ComparableList ServiceList()
    {
        return new ComparableList(new List<string>());
    }

    public virtual bool RegExists(string path)
    {
        return false;
    }

    public virtual string RegQuery(string path)
    {
        return null;
    }
}
