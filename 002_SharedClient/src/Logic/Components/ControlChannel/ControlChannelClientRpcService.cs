/*
 * Receives JSON-RPC calls from the control channel, turns each payload into a contract type and
 * then a client-side type, and hands it to the IControlChannelRemedyEvents receiver given at
 * construction. Every handler follows the same path: convert the payload, write a debug log line,
 * then make one call on the receiver. Remedy actions are awaited, while token, session, gateway,
 * app and log notifications are called synchronously. A payload that deserializes to null is
 * rejected with an invalid-request error before the receiver is reached. The receiver reference is
 * the only state, so the handlers share nothing else.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using System.Text.Json;
using System.Text.Json.Nodes;
using Log = Shared.Debug.Log;
using RemedyDisplayMessage = Shared.Client.Logic.Components.ControlChannel.Types.RemedyDisplayMessage;
using RemedyEnterPassword = Shared.Client.Logic.Components.ControlChannel.Types.RemedyEnterPassword;
using RemedyOtp = Shared.Client.Logic.Components.ControlChannel.Types.RemedyOtp;
using RemedyReason = Shared.Client.Logic.Components.ControlChannel.Types.RemedyReason;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        /// <summary>
        /// UseSingleObjectParameterDeserialization makes StreamJsonRpc pass the whole params object
        /// to the single JsonNode parameter, which ConvertToContract then maps onto the contract;
        /// every method here uses it except AppUpdate.
        /// </summary>
        [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
        public void GatewayConfigRelay(JsonNode node)
        {
            GatewayConfigRelayContract contract = ConvertToContract<GatewayConfigRelayContract>(node);

            Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");

            // Only name, hostname and weight of each gateway travel in the relay; the receiver in
            // this document adds the VPN protocol itself.
            _receiver.HandleGatewayConfigRelay(new Types.GatewayConfigRelay(contract.Gateways));
        }

        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public async Task RemedyActionsOneOfAsync(JsonNode node)
        {
            OneOfContract contract = ConvertToContract<OneOfContract>(node);

            Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");

            // Actions go to the receiver one at a time in list order, and each is awaited before
            // the next starts, so a receiver that waits for the user holds back the rest. Every
            // action is tagged with the group's id and DisplayName so the receiver can tie them
            // together.
            foreach (RemedyContract action in contract.Actions)
            {
                // An action whose type matches none of the four cases is skipped, with no log
                // entry and no error.
                switch (action.Type)
                {
                    case "display-message":
                        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                        break;
                    case "otp-authentication":
                        await _receiver.HandleOtpAsync(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                    case "password-authentication":
                        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                    case "reason":
                        // A reason has no provider, so Guid.Empty stands in the provider slot of
                        // its properties, here and in ReasonAsync.
                        await _receiver.HandleReasonAsync(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                }
            }
        }

        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public async Task DisplayMessageAsync(JsonNode node)
        {
            DisplayMessageContract contract = ConvertToContract<DisplayMessageContract>(node);

            Log.Debug("Display Message '" + contract.Message + "'");

            // A standalone message belongs to no group, so the group id is null; the other
            // single-action methods below do the same.
            await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task OtpAuthenticationAsync(JsonNode node)
        {
            RemedyContract contract = ConvertToContract<RemedyContract>(node);

            Log.Debug("On Otp '" + contract.ProviderId + "'");

            // Unlike the one-of path, which always uses the group's DisplayName, the name here
            // comes from ParseRemedyName and prefers the action's own Name.
            await _receiver.HandleOtpAsync(new RemedyOtp(contract.Message, new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task PasswordAuthenticationAsync(JsonNode node)
        {
            RemedyContract contract = ConvertToContract<RemedyContract>(node);

            Log.Debug("On EnterPassword '" + contract.Message + "'");

            await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message, new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public async Task ReasonAsync(JsonNode node)
        {
            RemedyContract contract = ConvertToContract<RemedyContract>(node);

            Log.Debug("On Reason '" + contract.Message + "'");

            await _receiver.HandleReasonAsync(new RemedyReason(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node)
        {
            TokenRenewalNotificationContract contract = ConvertToContract<TokenRenewalNotificationContract>(node);

            Log.Debug("On Token renewal notification '" + contract.Id + "'");

            _receiver.HandleTokenRenewal(new Types.TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node)
        {
            TokenRevocationContract contract = ConvertToContract<TokenRevocationContract>(node);

            Log.Debug("On Token revocation notification '" + contract.Id + "'");

            _receiver.HandleTokenRevocation(new Types.TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node)
        {
            SessionRemovedContract contract = ConvertToContract<SessionRemovedContract>(node);

            Log.Debug("On Session removed notification '" + contract.Reason + "'");

            _receiver.HandleSessionRemoved(new Types.SessionRemoved(contract.Reason));
        }

        /// <summary>
        /// Without the single-object option, StreamJsonRpc binds the request parameters to the apps
        /// dictionary directly, so no raw JsonNode is involved and ConvertToContract's null check
        /// does not run.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(Dictionary<string, AppContract> apps)
        {
            // The guard keeps the dictionary from being serialized to JSON when debug logging is
            // off, since the string would be thrown away.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{Utility.Json.Serializer.ToJson(apps)}'");
            }
            _receiver.HandleAppUpdate(new AppsContract
            {
                Apps = apps,
            });
        }

        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Send Logs notification '{Utility.Json.Serializer.ToJson(node)}'");
            }

            SendLogsContract contract = ConvertToContract<SendLogsContract>(node);
            // With ControlChannelReceiver as the receiver, HandleSendLogs only starts a background
            // task, so failures while saving the logs are logged there and never reach these catch
            // blocks.
            try
            {
                _receiver.HandleSendLogs(contract.Id, contract.Hostname);
            }
            catch (NotImplementedException)
            {
                // A receiver that throws NotImplementedException is reported with its own code,
                // -33000, kept apart from the generic invocation-error code used for every other
                // failure.
                throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to collect logs. {e}");
                throw new RemoteInvocationException($"Failed to collect logs. {e.Message}", (int)JsonRpcErrorCode.InvocationError, null);
            }
        }

        /// <summary>
        /// Returns Name unless it is null or empty, in which case DisplayName is used; for example
        /// Name "" with DisplayName "Token" yields "Token".
        /// </summary>
        private static string ParseRemedyName(RemedyContract contract)
        {
            if (string.IsNullOrEmpty(contract.Name))
            {
                return contract.DisplayName;
            }

            return contract.Name;
        }

        private static T ConvertToContract<T>(JsonNode node)
        {
            // System.Text.Json returns null when the node is null or holds a JSON null literal;
            // content that does not fit T throws JsonException from Deserialize and never reaches
            // the check below.
            T? contract = JsonSerializer.Deserialize<T>(node);

            if (contract is not null)
            {
                return contract;
            }

            Log.Warn("Failed to convert control channel contract.");
            // The JSON-RPC invalid-request code marks a rejected payload, distinct from the
            // invocation-error code SendLogs uses for failures inside the handler.
            throw new RemoteInvocationException("Invalid request", (int)JsonRpcErrorCode.InvalidRequest, null);
        }
    }
}
