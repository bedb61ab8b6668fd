namespace Shared.Client.App.Interfaces;

/// <summary>
/// Time limits of the client. Connection, request and retry values are in seconds, the script
/// timeout and the claims update interval as the settings give them.
/// </summary>
public class TimeoutSettings
{
    public TimeoutSettings(int connectionTimeout, int requestTimeout, int retryTimeout, int runScriptTimeout,
        int pingInterval, int deviceClaimsUpdateInterval)
    {
        ConnectionTimeout = connectionTimeout;
        RequestTimeout = requestTimeout;
        RetryTimeout = retryTimeout;
        RunScriptTimeout = runScriptTimeout;
        PingInterval = pingInterval;
        DeviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
    }

    /// <summary>
    /// The values the desktop settings use when nothing else is configured.
    /// </summary>
    public static TimeoutSettings DefaultTimeouts => new(25, 10, 100, 60, 5000, 3600);

    public int ConnectionTimeout { get; }
    public int RequestTimeout { get; }
    public int RetryTimeout { get; }
    public int RunScriptTimeout { get; }
    public int PingInterval { get; }
    public int DeviceClaimsUpdateInterval { get; }
}
