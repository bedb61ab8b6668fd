using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The VPN driver service reached over its pipe, as the client logic drives it: deploys the
    /// site configuration when it changes and carries the sites' control channels.
    /// </summary>
    public class PipeVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication, IDisposable
    {
        private readonly VpnDriverCommunication _communication;

        /// <summary>
        /// The configuration the driver holds; null while nothing is deployed.
        /// </summary>
        private SiteConfig? _siteConfig;

        public event SiteStatusChangedDelegate? OnSiteStatusChanged;
        public event ErrorDelegate? OnError;
        public event ConnectionChangedDelegate? OnConnectionChanged;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
        public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        public PipeVpnDriver(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            _communication = new VpnDriverCommunication(vpnDriverCommunicationFactory);
            _communication.OnStatusChanged += HandleStatusChanged;
            _communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
            _communication.OnError += (code, message) => OnError?.Invoke(code, message);
            _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
            _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
            _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        public string DriverName => "VPN Driver";

        public bool Connected { get; private set; }

        /// <summary>
        /// True from connecting until a configuration is deployed.
        /// </summary>
        public bool OutOfSync { get; private set; }

        public void Connect()
        {
            _siteConfig = null;
            OutOfSync = true;
            _communication.Connect();
        }

        /// <summary>
        /// Takes the deployment down, when the driver is still reachable, and closes the connection.
        /// </summary>
        public void Close()
        {
            if (Connected && _siteConfig != null)
            {
                try
                {
                    _communication.UnDeploy();
                }
                catch (IOException e)
                {
                    Log.Debug($"Undeploy failed while closing: '{e.Message}'");
                }
            }

            _siteConfig = null;
            OutOfSync = false;
            _communication.Close();
        }

        public void Dispose()
        {
            Close();
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.SetLogLevel(logLevel);
        }

        /// <summary>
        /// Deploys the configuration unless the driver already holds this one; a failed deploy is
        /// tried again on the next call.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            if (!Connected || ReferenceEquals(_siteConfig, siteConfig)) return;

            OutOfSync = true;
            _communication.Deploy(siteConfig);
            _siteConfig = siteConfig;
            OutOfSync = false;
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            foreach (var disconnectedGateway in disconnectedSites)
            {
                _communication.Disconnect(disconnectedGateway);
            }
        }

        public void LogExtraInfo()
        {
            _communication.LogExtraInfo();
        }

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            _communication.SendToMessage(contract);
        }

        private void HandleStatusChanged(VpnDriverCommunicationStatus status)
        {
            Connected = status == VpnDriverCommunicationStatus.Connected;
            if (!Connected)
            {
                _siteConfig = null;
            }

            OnConnectionChanged?.Invoke(Connected);
        }
    }
}
