/*
 * Reads and writes the current user's WinINet proxy settings, mapping OsProxyConfig onto the
 * Internet Settings registry values and onto the flags byte of the DefaultConnectionSettings blob.
 * SetOsProxyConfig writes the PAC URL, the PAC and auto-detect flags and the enable state, plus
 * the server and bypass lists when the proxy is enabled, then notifies WinINet. GetOsProxyConfig
 * parses the same values back. Both catch exceptions, log them and return normally.
 * SaveCurrentInternetConfiguration snapshots the settings in the AppDomain so an
 * unhandled-exception handler can restore them.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Shared.Debug;
using Shared.Proxy;

namespace Stratus.WindowsClient.Proxy;

public class WindowsProxyAutoConfig: IProxyAutoConfig
{
    /**
     * Windows proxy info internet settings constants
     */
    private static readonly byte USE_PROXY_ENABLED_MASK = 0x02;
    /// <summary>
    /// These masks and the one above select bits of byte 8 of DefaultConnectionSettings. The
    /// methods below set or clear them one at a time, so the other bits of that byte are kept.
    /// </summary>
    private static readonly byte PAC_URL_ENABLED_MASK = 0x04;
    private static readonly byte AUTO_DETECT_SETTINGS_ENABLED_MASK = 0x08;

    public void SetOsProxyConfig(OsProxyConfig config)
    {
        if (config == null)
        {
            return;
        }

        try
        {
            // Build the HTTP/HTTPS/FTP/Socks proxies configuration string
            var proxies = "";
            // One proxy is written bare as host:port, while several are typed and joined. For
            // example, HTTP h1:8080 plus HTTPS h2:443 gives http=h1:8080;https=h2:443; with a
            // trailing semicolon. A single proxy that is not HTTP leaves the string empty.
            if (config.TotalProxies == 1 && !string.IsNullOrEmpty(config.HttpProxy.Server))
            {
                proxies = $"{config.HttpProxy.Server}:{config.HttpProxy.Port}";
            }
            else if (config.TotalProxies > 1)
            {
                if (!string.IsNullOrEmpty(config.HttpProxy.Server))
                {
                    proxies += $"http={config.HttpProxy.Server}:{config.HttpProxy.Port};";
                }

                if (!string.IsNullOrEmpty(config.HttpsProxy.Server))
                {
                    proxies += $"https={config.HttpsProxy.Server}:{config.HttpsProxy.Port};";
                }

                if (!string.IsNullOrEmpty(config.FtpProxy.Server))
                {
                    proxies += $"ftp={config.FtpProxy.Server}:{config.FtpProxy.Port};";
                }

                if (!string.IsNullOrEmpty(config.SocksProxy.Server))
                {
                    proxies += $"socks={config.SocksProxy.Server}:{config.SocksProxy.Port};";
                }
            }

            // OpenSubKey returns null for a missing key. The check below turns that into an
            // exception, which the outer catch logs.
            using var settingsRegKey =
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
            using var connectionsRegKey =
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);
            var isUseProxyEnabled = false;

            if (settingsRegKey == null || connectionsRegKey == null)
            {
                throw new Exception("The current user doesn't have enough permissions to change proxy settings.");
            }

            Log.Info($"Set AutoConfigURL: {config.AutoConfigUrl}");

            // An empty URL deletes AutoConfigURL only if it is present, because DeleteValue throws
            // for a missing value. A non-empty URL is written along with
            // EnableAutoProxyResultCache and BadProxyExpiresTime.
            if (string.IsNullOrEmpty(config.AutoConfigUrl))
            {
                if (settingsRegKey.GetValue("AutoConfigURL") != null)
                {
                    Log.Info("Deleting AutoConfigURL");
                    settingsRegKey.DeleteValue("AutoConfigURL");
                }
            }
            else
            {
                settingsRegKey.SetValue("AutoConfigURL", config.AutoConfigUrl, RegistryValueKind.String);
                settingsRegKey.SetValue("EnableAutoProxyResultCache", 5, RegistryValueKind.DWord);
                settingsRegKey.SetValue("BadProxyExpiresTime", 5, RegistryValueKind.DWord);
            }

            if (connectionsRegKey != null)
            {
                var settings = (byte[])connectionsRegKey.GetValue("DefaultConnectionSettings");

                // Blobs of 8 bytes or fewer are written back unchanged, since the flags byte at
                // offset 8 does not exist; a missing blob is not written.
                if (settings is { Length: > 8 })
                {
                    // The use-proxy bit is read before any change and is later ORed with
                    // ProxyEnable to decide whether the enable state differs from the requested
                    // one.
                    isUseProxyEnabled = (settings[8] & USE_PROXY_ENABLED_MASK) != 0;

                    if (config.IsAutoConfigUrlEnabled)
                    {
                        // Example: flags byte 0x03 with PAC on and auto-detect off becomes 0x07
                        // after this OR, and stays 0x07 after 0x08 is cleared.
                        settings[8] |= PAC_URL_ENABLED_MASK;
                    }
                    else
                    {
                        // The complement is computed as an int (~0x04 is -5); unchecked keeps the
                        // cast to byte, 0xFB, from throwing if overflow checking is enabled.
                        settings[8] &= unchecked((byte)~PAC_URL_ENABLED_MASK);
                    }

                    if (config.IsAutoDetectSettingsEnabled)
                    {
                        settings[8] |= AUTO_DETECT_SETTINGS_ENABLED_MASK;
                    }
                    else
                    {
                        settings[8] &= unchecked((byte)~AUTO_DETECT_SETTINGS_ENABLED_MASK);
                    }
                }

                if (settings != null)
                {
                    connectionsRegKey.SetValue("DefaultConnectionSettings", settings, RegistryValueKind.Binary);
                }
            }

            var isProxyEnabled = false;

            // If ProxyEnable is absent, the state counts as disabled whatever the blob's use-proxy
            // bit says, because the OR only runs when the value exists.
            if (settingsRegKey.GetValue("ProxyEnable") != null)
            {
                isProxyEnabled = Convert.ToBoolean(settingsRegKey.GetValue("ProxyEnable")) | isUseProxyEnabled;
            }

            // We need to set the proxy enable config in proxy settings and on the connections settings value
            if (isProxyEnabled != config.HttpProxy.IsEnabled)
            {
                // ProxyEnable and the use-proxy bit are rewritten only when the state changes; an
                // already matching state leaves both untouched.
                settingsRegKey.SetValue("ProxyEnable", config.HttpProxy.IsEnabled, RegistryValueKind.DWord);

                if (connectionsRegKey != null)
                {
                    // The blob is read again so the PAC and auto-detect bits written above are
                    // kept when it is stored a second time.
                    var settings = (byte[])connectionsRegKey.GetValue("DefaultConnectionSettings");
                    // This step needs more than 12 bytes because disabling also zeroes byte 12. A
                    // blob of 9 to 12 bytes gets no change here but is still written back.
                    if (settings is { Length: > 12 })
                    {
                        if (config.HttpProxy.IsEnabled)
                        {
                            settings[8] |= USE_PROXY_ENABLED_MASK;
                        }
                        else
                        {
                            settings[8] &= unchecked((byte)~USE_PROXY_ENABLED_MASK);
                            settings[12] = 0;
                        }
                    }

                    if (settings != null)
                    {
                        connectionsRegKey.SetValue("DefaultConnectionSettings", settings, RegistryValueKind.Binary);
                    }
                }
            }

            // When the requested state is disabled, ProxyServer and ProxyOverride keep their old
            // values; only ProxyEnable and the blob record the change.
            if (config.HttpProxy.IsEnabled)
            {
                Log.Info($"Set ProxyServer: {proxies}");

                // An empty list, such as a single non-HTTP proxy, deletes ProxyServer instead of
                // storing an empty value.
                if (string.IsNullOrEmpty(proxies))
                {
                    if (settingsRegKey.GetValue("ProxyServer") != null)
                    {
                        Log.Info("Deleting ProxyServer");
                        settingsRegKey.DeleteValue("ProxyServer");
                    }
                }
                else
                {
                    settingsRegKey.SetValue("ProxyServer", proxies);
                    settingsRegKey.SetValue("BadProxyExpiresTime", 5, RegistryValueKind.DWord);
                }

                Log.Info($"Set ProxyOverride: {config.ProxyOverride}");

                if (string.IsNullOrEmpty(config.ProxyOverride))
                {
                    if (settingsRegKey.GetValue("ProxyOverride") != null)
                    {
                        Log.Info("Deleting ProxyOverride");
                        settingsRegKey.DeleteValue("ProxyOverride");
                    }
                }
                else
                {
                    settingsRegKey.SetValue("ProxyOverride", config.ProxyOverride);
                }
            }

            /* After registry change is made notify the system about it */
            // WinINet caches proxy settings; without these calls running applications keep using
            // the old proxy until they restart.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
        catch (Exception e)
        {
            Log.Error($"The proxy settings couldn't be updated. {e.Message}");
        }
    }

    public OsProxyConfig GetOsProxyConfig()
    {
        try
        {
            // Opened read-only, so reading needs no write access to either key.
            using var settingsRegKey =
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            using var connectionsRegKey =
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");

            if (settingsRegKey == null || connectionsRegKey == null)
            {
                throw new Exception("The current user doesn't have enough permissions to query proxy settings.");
            }

            // Missing string values default to empty strings and a missing blob to null, so the
            // checks below run on those defaults instead of throwing.
            var autoConfigUrl = (string)settingsRegKey.GetValue("AutoConfigURL", "");
            var proxyOverride = (string)settingsRegKey.GetValue("ProxyOverride", "");
            var settings = (byte[])connectionsRegKey.GetValue("DefaultConnectionSettings", null);
            var isProxyEnabled = false;

            if (settingsRegKey.GetValue("ProxyEnable") != null)
            {
                isProxyEnabled = Convert.ToBoolean(settingsRegKey.GetValue("ProxyEnable"));
            }

            var proxyServer = (string)settingsRegKey.GetValue("ProxyServer", "");
            var proxyConfig = new OsProxyConfig { AutoConfigUrl = autoConfigUrl };

            Log.Info(
                $"Current Windows Proxy Settings: AutoConfigUrl: {autoConfigUrl} - ProxyEnable: {isProxyEnabled} - ProxyServer: {proxyServer} - ProxyOverride: {proxyOverride}");

            // Servers and the bypass list are parsed only when ProxyEnable is set and ProxyServer
            // is non-empty. Otherwise the result holds only the PAC URL and flags.
            if (isProxyEnabled && !string.IsNullOrEmpty(proxyServer))
            {
                // More than one entry is parsed as typed type=host:port pairs; a single entry is
                // parsed as an untyped HTTP host:port.
                var proxyServers = proxyServer.Split(';');

                if (proxyServers.Length > 1)
                {
                    foreach (var proxy in proxyServers)
                    {
                        var typeAndValue = proxy.Split('=');

                        if (typeAndValue.Length == 2)
                        {
                            var type = typeAndValue[0];
                            var proxyValue = typeAndValue[1];
                            // Splitting at the last colon keeps any colons inside the host. For
                            // example, http=h1:8080 gives host h1 and port "8080", which is kept
                            // as a string.
                            var lastColonIndex = proxyValue.LastIndexOf(':');
                            if (lastColonIndex != -1)
                            {
                                var proxyHost = proxyValue.Substring(0, lastColonIndex);
                                var proxyPort = proxyValue.Substring(lastColonIndex + 1);
                                switch (type)
                                {
                                    case "http":
                                        proxyConfig.HttpProxy = new ProxyProperties(proxyHost, proxyPort,
                                            isProxyEnabled);
                                        break;
                                    case "https":
                                        proxyConfig.HttpsProxy = new ProxyProperties(proxyHost, proxyPort,
                                            isProxyEnabled);
                                        break;
                                    case "ftp":
                                        proxyConfig.FtpProxy = new ProxyProperties(proxyHost, proxyPort,
                                            isProxyEnabled);
                                        break;
                                    case "socks":
                                        proxyConfig.SocksProxy = new ProxyProperties(proxyHost, proxyPort,
                                            isProxyEnabled);
                                        break;
                                    // An unknown type is logged and skipped, and the remaining
                                    // entries are still parsed.
                                    default:
                                        Log.Warn($"Invalid proxy type ({type}) found in proxy configuration.");
                                        break;
                                }
                            }
                            else
                            {
                                Log.Warn(
                                    $"Invalid current {type} Proxy configuration: {proxyValue}. No port specified");
                            }
                        }
                        else
                        {
                            Log.Warn($"Invalid proxy configuration. {proxy}");
                        }
                    }
                }
                else
                {
                    // Single proxy. No type specified
                    var proxy = proxyServers[0];
                    var lastColonIndex = proxy.LastIndexOf(':');

                    if (lastColonIndex != -1)
                    {
                        var proxyHost = proxy.Substring(0, lastColonIndex);
                        var proxyPort = proxy.Substring(lastColonIndex + 1);
                        proxyConfig.HttpProxy = new ProxyProperties(proxyHost, proxyPort, isProxyEnabled);
                    }
                    else
                    {
                        Log.Warn($"Invalid current Proxy configuration: {proxy}. No port specified");
                    }
                }

                // ProxyOverride is set only in this branch, so it is not returned when the proxy
                // is off, even if it is stored.
                proxyConfig.ProxyOverride = proxyOverride;
            }

            // The flags come from byte 8 whether or not the proxy is enabled; a blob of 8 bytes or
            // fewer leaves both unset by this method.
            if (settings is { Length: > 8 })
            {
                proxyConfig.IsAutoConfigUrlEnabled =
                    (settings[8] & PAC_URL_ENABLED_MASK) != 0;
                proxyConfig.IsAutoDetectSettingsEnabled =
                    (settings[8] & AUTO_DETECT_SETTINGS_ENABLED_MASK) != 0;
            }

            return proxyConfig;
        }
        catch (Exception e)
        {
            Log.Error($"Error when trying to get current proxy configuration on user machine. {e.Message}");
        }

        // Reached only after a caught exception, so callers get a default config instead of null.
        return new OsProxyConfig();
    }

    public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    public const int INTERNET_OPTION_REFRESH = 37;
    
    [DllImport("wininet.dll")]
    public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    /// <summary>
    /// Used only as the AppDomain data slot name under which the saved configuration is stored and
    /// read back.
    /// </summary>
    public const string CurrentInternetConfigurationKey = "7D75AFAB-832C-4A55-AAE6-0EF634A6586F";

    /// <summary>
    /// Must run before a crash to have anything to restore. It stores a snapshot of the current
    /// settings, replacing any earlier one, and hooks the handler below.
    /// </summary>
    public static void SaveCurrentInternetConfiguration()
    {
        WindowsProxyAutoConfig windowsProxyAutoConfig = new WindowsProxyAutoConfig();
        OsProxyConfig config = windowsProxyAutoConfig.GetOsProxyConfig();

        AppDomain currentDomain = AppDomain.CurrentDomain;
        currentDomain.SetData(CurrentInternetConfigurationKey, config);
        currentDomain.UnhandledException += UnhandledException;
    }

    public static void UnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        // Restores the saved snapshot when an unhandled exception reaches the AppDomain; if none
        // was saved, an empty OsProxyConfig is applied instead.
        OsProxyConfig config = (OsProxyConfig)AppDomain.CurrentDomain.GetData(CurrentInternetConfigurationKey);
        WindowsProxyAutoConfig windowsProxyAutoConfig = new WindowsProxyAutoConfig();
        windowsProxyAutoConfig.SetOsProxyConfig(config ?? new OsProxyConfig());
    }
}
