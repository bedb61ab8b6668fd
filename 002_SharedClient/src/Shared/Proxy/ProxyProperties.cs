namespace Shared.Proxy;

/// <summary>
/// One proxy server of the system's settings: host, port and whether it is used.
/// </summary>
public class ProxyProperties
{
    public ProxyProperties()
    {
    }

    public ProxyProperties(string server, string port, bool isEnabled)
    {
        Server = server;
        Port = port;
        IsEnabled = isEnabled;
    }

    public string Server { get; set; } = "";

    public string Port { get; set; } = "";

    public bool IsEnabled { get; set; }
}
