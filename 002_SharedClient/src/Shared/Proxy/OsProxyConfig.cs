using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// The system's proxy settings for the user: a proxy auto-config URL, automatic detection, the
/// proxy servers per protocol and the hosts that bypass them (';' separated).
/// </summary>
public class OsProxyConfig
{
    private static readonly TimeSpan PacDownloadTimeout = TimeSpan.FromSeconds(10);

    public string AutoConfigUrl { get; set; } = "";

    public bool IsAutoConfigUrlEnabled { get; set; }

    public bool IsAutoDetectSettingsEnabled { get; set; }

    public ProxyProperties HttpProxy { get; set; } = new();

    public ProxyProperties HttpsProxy { get; set; } = new();

    public ProxyProperties FtpProxy { get; set; } = new();

    public ProxyProperties SocksProxy { get; set; } = new();

    public string ProxyOverride { get; set; } = "";

    /// <summary>
    /// How many protocols have a proxy server.
    /// </summary>
    public int TotalProxies =>
        new[] { HttpProxy, HttpsProxy, FtpProxy, SocksProxy }.Count(proxy => !string.IsNullOrEmpty(proxy.Server));

    /// <summary>
    /// The proxy auto-config script the URL points to; empty when auto-config is off or the
    /// script cannot be read.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }

        try
        {
            var url = new Uri(AutoConfigUrl);
            if (url.IsFile)
            {
                return File.ReadAllText(url.LocalPath);
            }

            using var client = new HttpClient { Timeout = PacDownloadTimeout };
            return client.GetStringAsync(url).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is UriFormatException or IOException or HttpRequestException
                                      or TaskCanceledException or UnauthorizedAccessException)
        {
            Log.Warn($"Unable to read the proxy auto-config script from '{AutoConfigUrl}': {e.Message}");
            return "";
        }
    }
}
