/*
 * Lists the handlers the control channel calls for each gateway request, with the parameters
 * already converted into typed objects. The display message, OTP, password and reason handlers
 * return tasks. The relay, token, session, app update and log handlers run synchronously.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Receives the gateway's control channel calls, already turned into types.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

        Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);

        Task HandleOtpAsync(RemedyOtp otp);

        Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

        Task HandleReasonAsync(RemedyReason reason);

        void HandleTokenRenewal(TokenRenewal tokenRenewal);

        void HandleTokenRevocation(TokenRevocation tokenRevocation);

        void HandleSessionRemoved(SessionRemoved sessionRemoved);

        void HandleAppUpdate(AppsContract appsContract);

        /// <summary>
        /// Unlike the other handlers, this one takes the id and hostname as plain strings rather
        /// than as a typed object.
        /// </summary>
        void HandleSendLogs(string id, string hostname);
    }
}
