using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The calls the VPN driver makes to the client, handed to <see cref="VpnDriverCommunication"/>.
    /// Parameters come by position.
    /// </summary>
    public class VpnDriverRpcService
    {
        public const string HelloMethod = "hello";
        public const string StatusMethod = "status";
        public const string ErrorMethod = "error";
        public const string LogMethod = "log";
        public const string SendToMessageMethod = "send-to-message";
        public const string SendToErrorMethod = "send-to-error";
        public const string PauseResumeMethod = "pause-resume";
        public const string NetworkIdleStatusMethod = "network-idle-status";

        private readonly VpnDriverCommunication _communication;

        public VpnDriverRpcService(VpnDriverCommunication communication)
        {
            _communication = communication;
        }

        [JsonRpcMethod(HelloMethod)]
        public void Hello() => _communication.HandleHello();

        /// <summary>
        /// The status of every site by site id, and the client's addresses.
        /// </summary>
        [JsonRpcMethod(StatusMethod)]
        public void Status(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6) =>
            _communication.HandleOnStatusDelegate(sites, ip4, ip6);

        [JsonRpcMethod(ErrorMethod)]
        public void Error(VpnErrorCode code, string message) => _communication.HandleError(code, message);

        [JsonRpcMethod(LogMethod)]
        public void Log(string message) => _communication.HandleOnLogDelegate(message);

        /// <summary>
        /// A control-channel message from the gateway of the site.
        /// </summary>
        [JsonRpcMethod(SendToMessageMethod)]
        public void SendToMessage(string id, string siteId, object? message) =>
            _communication.HandleOnSendToMessage(id, siteId, message);

        /// <summary>
        /// The control channel of the site failed.
        /// </summary>
        [JsonRpcMethod(SendToErrorMethod)]
        public void SendToError(string id, string siteId) => _communication.HandleOnSendToError(id, siteId);

        [JsonRpcMethod(PauseResumeMethod)]
        public void PauseResume(bool pause) => _communication.HandlePauseResume(pause);

        [JsonRpcMethod(NetworkIdleStatusMethod)]
        public void NetworkIdleStatus(uint secondsIdle) => _communication.HandleNetworkIdleStatus(secondsIdle);
    }
}
