/*
 * Adapts a local proxy device to the VPN driver interface. The constructor creates the device and
 * subscribes to its events, which are re-raised as this driver's own events. Connect must run
 * before SynchronizeSiteConfig, which deploys nothing while Connected is false. UnDeploy, also
 * reached through Close and Dispose, clears the stored config and logs the device out. Dispose
 * then stops the device.
 */
using System.Linq;
using System;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using System.Collections.Generic;
using Shared.Utility.Json;
using Shared.Vpn;
using Shared.Extensions;

namespace Shared.Proxy;

public class ProxyVpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
{
    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public bool OutOfSync { get; private set; }

    bool _connected;
    public bool Connected
    {
        get => _connected;
        // Raises OnConnectionChanged on every assignment, even when the value does not change, so
        // UnDeploy on an already disconnected driver still notifies false.
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    SiteConfig? _siteConfig;
    readonly ProxyVpnDevice _proxyVpnDevice;

    public string DriverName { get { return "SDP_PROXY Driver"; } }

    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public void Connect()
    {
        _proxyVpnDevice.Connect();

        // Stays true after connecting until the first SynchronizeSiteConfig call completes its
        // deployment.
        OutOfSync = true;
        Connected = true;
    }

    public void Dispose()
    {
        Log.Info("Disposing ProxyVpnDriver");
        Close();
        _proxyVpnDevice.Stop();
    }

    public void Close()
    {
        UnDeploy();
    }

    public void UnDeploy()
    {
        Connected = false;
        OutOfSync = false;

        _siteConfig = null;
        _proxyVpnDevice.Logout(true);
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // Compares against the last deployed config with ==, so passing the same config twice
        // deploys it only once.
        if (!Connected || _siteConfig == siteConfig) return;

        Log.Debug($"Site Config received to deploy '{siteConfig}'");
        OutOfSync = true;
        // The config is converted to the deployment model and serialized to JSON. The certificates
        // go to Deploy as separate arguments.
        string deployment = Serializer.ToJson(SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig));
        Log.Debug("Deploying '" + deployment + "'.");
        _proxyVpnDevice.Deploy(deployment, siteConfig.ClientCertificateP12, siteConfig.CaCert);
        // Stored only after Deploy returns; if it throws, the driver stays out of sync and the
        // same config is deployed again on the next call.
        _siteConfig = siteConfig;
        OutOfSync = false;
    }

    public void SetLogLevel(LogLevel logLevel) {}

    public void LogExtraInfo() {}

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
    {
    }

    void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        Log.Debug("Notifying sites status change. " + sites.Statuses?.ToArrayString());
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        // Subscribers have already received the event by this point; a null status map only skips
        // the per-site error pass below.
        if (sites.Statuses == null) return;

        // Each disconnected site is also reported as a control channel error. For example,
        // statuses {a: Connected, b: Disconnected} raise an error for "b" only.
        foreach (KeyValuePair<string, SiteStatus> sitesStatus in sites.Statuses
                     .Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
        {
            OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
        }
    }

    void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
        // Forwards directly to the device without checking Connected.
        _proxyVpnDevice.SendToServer(contract);
    }
}
