/*
 * Watches the site status provider for VPN daemon disconnects and makes the gateway logic
 * reconnect when the disconnect concerns this instance's site. The handler is attached in the
 * constructor and detached in Dispose, so an instance that is never disposed keeps receiving
 * events.
 */
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Extensions;
using System;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelStatusProvider : IDisposable
    {
        private readonly IGatewayLogic _gatewayLogic;
        private readonly string _siteId;
        private readonly string _debugName;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControlChannelStatusProvider(string siteId, string debugName, IGatewayLogic gatewayLogic, ISiteStatusProvider siteStatusProvider)
        {
            _siteId = siteId;
            _debugName = debugName;
            _gatewayLogic = gatewayLogic;
            _siteStatusProvider = siteStatusProvider;

            _siteStatusProvider.OnVpndDisconnected += this.HandleSiteDisconnected;
        }

        public void Dispose()
        {
            _siteStatusProvider.OnVpndDisconnected -= this.HandleSiteDisconnected;
        }

        private void HandleSiteDisconnected(string siteId)
        {
            // Disconnects for other sites arrive through the same provider and are ignored.
            if (_siteId != siteId)
            {
                return;
            }

            Debug.Log.Info(_debugName.CreateCallerLog("Site connection lost"));
            _gatewayLogic.ForceReconnect();
        }
    }
}
