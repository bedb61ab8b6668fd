/*
 * Creates the text channel for one site by wrapping the single shared driver communication
 * together with that site's id.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Opens a site's control channel through the VPN driver.
    /// </summary>
    public class VpnDriverControlChannelFactory : ITextMessageCommunicationFactory
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;

        public VpnDriverControlChannelFactory(IVpnDriverControlChannelCommunication vpnDriverCommunication)
        {
            _vpnDriverCommunication = vpnDriverCommunication;
        }

        /// <summary>
        /// Each call returns a new channel, and all channels share the same driver communication.
        /// </summary>
        public ITextMessageCommunication Create(string siteId)
        {
            return new VpnDriverControlChannel(_vpnDriverCommunication, siteId);
        }
    }
}
