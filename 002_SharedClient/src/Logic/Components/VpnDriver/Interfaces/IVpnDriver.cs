using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// A VPN driver as the client logic drives it: connect, keep the deployed site configuration in
/// sync, and hear about site statuses and errors.
/// </summary>
public interface IVpnDriver
{
    string DriverName { get; }

    bool Connected { get; }

    /// <summary>
    /// True while the deployed site configuration may differ from the last one synchronized.
    /// </summary>
    bool OutOfSync { get; }

    event SiteStatusChangedDelegate? OnSiteStatusChanged;

    event ErrorDelegate? OnError;

    event ConnectionChangedDelegate? OnConnectionChanged;

    event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    void Connect();

    void Close();

    void SetLogLevel(LogLevel logLevel);

    void SynchronizeSiteConfig(SiteConfig siteConfig);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);

    void LogExtraInfo();
}
