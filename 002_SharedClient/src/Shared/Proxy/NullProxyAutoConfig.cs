namespace Shared.Proxy;

/// <summary>
/// Proxy settings of a system that has none: reads give no proxy, writes change nothing.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig()
    {
        return new OsProxyConfig();
    }

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}
