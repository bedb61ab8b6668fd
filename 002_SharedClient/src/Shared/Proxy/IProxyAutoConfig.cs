namespace Shared.Proxy;

/// <summary>
/// Reads and writes the system's proxy settings of the user.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
