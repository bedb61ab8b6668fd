/*
 * Implements IControlChannelRemedyEvents for one site. The RPC service calls it with converted
 * notifications, and it applies each one to the token provider, the remedy consumer, the client
 * app source or the log package handler. Gateway relays and app updates first look up the site's
 * entitlement token and return with a warning if none is found. Token revocation, token renewal
 * and session removal all end in ITokenProvider.UpdateTokenId. Remedy actions are forwarded
 * together with one shared property bag, and log collection runs in a background task whose result
 * is handed to the token provider.
 */
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;
using System.Collections.Generic;
using System.Linq;
using Log = Shared.Debug.Log;
using RemedyDisplayMessage = Shared.Client.Logic.Components.ControlChannel.Types.RemedyDisplayMessage;
using RemedyEnterPassword = Shared.Client.Logic.Components.ControlChannel.Types.RemedyEnterPassword;
using RemedyOtp = Shared.Client.Logic.Components.ControlChannel.Types.RemedyOtp;
using RemedyReason = Shared.Client.Logic.Components.ControlChannel.Types.RemedyReason;
using SessionRemoved = Shared.Client.Logic.Components.ControlChannel.Types.SessionRemoved;
using TokenRenewal = Shared.Client.Logic.Components.ControlChannel.Types.TokenRenewal;
using TokenRevocation = Shared.Client.Logic.Components.ControlChannel.Types.TokenRevocation;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelReceiver : IControlChannelRemedyEvents
    {
        /// <summary>
        /// The site id is the key for every entitlement lookup below and the source of every
        /// forwarded remedy.
        /// </summary>
        private readonly string _siteId;
        private readonly string _debugName;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;
        private readonly ClientAppSource _clientAppSource;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ConsumableProperties _remedyProps;

        public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
        {
            _siteId = siteId;
            _debugName = debugName;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
            _clientAppSource = clientAppSource;
            _logPackageHandler = logPackageHandler;

            // One property bag is shared by every remedy passed on from this receiver; its source
            // is the site, whose gateway a reason goes back to.
            _remedyProps = new ConsumableProperties { Source = siteId };
        }

        public void HandleGatewayConfigRelay(Types.GatewayConfigRelay gatewayConfigRelay)
        {
            Log.Info($"Gateway config relay is received by '{_debugName}'. {gatewayConfigRelay}");

            EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (entitlementToken is null)
            {
                Log.Warn(_debugName.CreateCallerLog("Could not find entitlement for site with id '" + _siteId + "'"));
                return;
            }

            List<GatewayInfo> originalGateways = entitlementToken.SiteInfo.Gateways;

            // The existing list must have at least one entry, because the VPN protocol of the
            // first entry is copied onto every replacement gateway; a relay without gateways is
            // not applied, so the list is never left empty.
            if (!originalGateways.Any() || !gatewayConfigRelay.Gateways.Any())
            {
                Log.Warn(_debugName.CreateCallerLog("No gateways found for site with id '" + _siteId + "' or in the relay. Cannot process gateway config relay."));
                return;
            }

            // Example: two existing gateways using protocol P and a relay of three gateways leave
            // the token with three gateways, each using P along with the relay's host, name and
            // weight.
            ConnectionHandshake vpnProtocol = originalGateways.First().VpnProtocol;

            // The token's gateway list is replaced in place rather than swapped for a new list, so
            // anything holding a reference to it sees the new gateways.
            originalGateways.Clear();
            originalGateways.AddRange(gatewayConfigRelay.Gateways.Select(gateway =>
            {
                return new GatewayInfo
                {
                    Host = gateway.Hostname,
                    Name = gateway.Name,
                    VpnProtocol = vpnProtocol,
                    Weight = gateway.Weight
                };
            }));

            // This is called only after the list has been rebuilt, so whatever reacts to the
            // notification reads the new gateways.
            _tokenProvider.GatewaysUpdated();
        }

        public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");
            // Each remedy handler awaits the consumer, so the RPC service's one-of loop does not
            // move to the next action until the consumer returns.
            await _remedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
        }

        public async Task HandleOtpAsync(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");
            await _remedyConsumer.ConsumeAsync(otp, _remedyProps);
        }

        public async Task HandleReasonAsync(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");
            await _remedyConsumer.ConsumeAsync(reason, _remedyProps);
        }

        public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");
            await _remedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
        }

        public void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugName}'. Will update the token.");

            // Revocation and renewal are handled the same way: both pass the token id and the
            // server's time left, and the revocation's Reason is not used here.
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        public void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugName}'. Will update the token.");

            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        public void HandleSessionRemoved(SessionRemoved sessionRemoved)
        {
            // After a logout the tokens are gone and there is nothing left to remove.
            if (_tokenProvider.ClaimsToken is null)
            {
                Log.Info($"Session removed is received by '{_debugName}' without a claims token; ignored.");
                return;
            }

            var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;

            Log.Info($"Session removed for [{tokenId}] is received by '{_debugName}'. Will update the token if not logging out.");

            // A time left of 0 is passed for the current claims token, whereas revocation and
            // renewal pass the value the server sent.
            _tokenProvider.UpdateTokenId(tokenId, 0);
        }

        public void HandleAppUpdate(AppsContract appsContract)
        {
            EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (entitlementToken is null)
            {
                Log.Warn(_debugName.CreateCallerLog("Could not find entitlement for site with id '" + _siteId + "'"));
                return;
            }

            // The whole app list is replaced by the result parsed with the site's name; nothing is
            // merged with the previous list.
            _clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(entitlementToken.SiteInfo.Name, appsContract);
        }

        public void HandleSendLogs(string id, string hostname)
        {
            Log.Info($"Sends logs received by '{_debugName}'.");
            // The task is discarded, so this method returns before the logs are saved. The zip
            // path reaches the token provider later through its SendLogs property, as a tuple with
            // the debug name, request id and hostname.
            _ = Task.Run(async () =>
            {
                try
                {
                    string zipPath = await _logPackageHandler.SaveLogsAsync().ConfigureAwait(false);
                    _tokenProvider.SendLogs = (_debugName, id, hostname, zipPath);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to collect logs. {e}");
                }
            });
        }
    }
}
