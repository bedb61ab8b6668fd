using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// The client-to-gateway half of a site's control channel: asks the gateway for a session with
    /// the client's tokens and hands it the user's answers to its remedies.
    /// </summary>
    public class ControlChannelGatewayClient
    {
        /// <summary>
        /// Request: params {claimsToken, entitlementToken}; result true when the gateway grants the
        /// session. The gateway stand-in uses the same names.
        /// </summary>
        public const string SessionRequestMethod = "session-request";

        /// <summary>
        /// Request: params {actionIdentifier, reason}, the reason the user gave for a reason remedy.
        /// </summary>
        public const string RemedyReasonMethod = "remedy-reason";

        public const string ClaimsTokenParameter = "claimsToken";
        public const string EntitlementTokenParameter = "entitlementToken";
        public const string ActionIdentifierParameter = "actionIdentifier";
        public const string ReasonParameter = "reason";

        /// <summary>
        /// The error codes a gateway refuses a session with; the error data is the token id.
        /// </summary>
        public const int ClaimsTokenInvalidCode = -32010;
        public const int NewClaimsTokenRequiredCode = -32011;
        public const int NewEntitlementTokenRequiredCode = -32012;
        public const int InvalidDeviceClaimsCode = -32013;

        private readonly JsonRpc _jsonRpc;
        private readonly string _debugName;

        public ControlChannelGatewayClient(JsonRpc jsonRpc, string debugName)
        {
            _jsonRpc = jsonRpc;
            _debugName = debugName;
        }

        /// <summary>
        /// Asks for the session and hands the outcome to the callback: true/false, or the token
        /// exception a refusal names.
        /// </summary>
        public void RequestSession(string claimsToken, string entitlementToken, Action<AsyncRequestResult<bool>, string> onResult)
        {
            var parameters = new Dictionary<string, string>
            {
                [ClaimsTokenParameter] = claimsToken,
                [EntitlementTokenParameter] = entitlementToken,
            };
            _ = Task.Run(async () =>
            {
                AsyncRequestResult<bool> result;
                try
                {
                    bool accepted = await _jsonRpc.InvokeWithParameterObjectAsync<bool>(SessionRequestMethod, parameters).ConfigureAwait(false);
                    result = new AsyncRequestResult<bool>(accepted, null);
                }
                catch (RemoteInvocationException e)
                {
                    result = new AsyncRequestResult<bool>(false, ToException(e));
                }
                catch (Exception e)
                {
                    result = new AsyncRequestResult<bool>(false, e);
                }

                onResult(result, _debugName);
            });
        }

        public async Task SendReasonAsync(string actionIdentifier, string reason)
        {
            Log.Debug($"'{_debugName}': sending the reason for '{actionIdentifier}'.");
            await _jsonRpc.InvokeWithParameterObjectAsync<bool>(RemedyReasonMethod, new Dictionary<string, string>
            {
                [ActionIdentifierParameter] = actionIdentifier,
                [ReasonParameter] = reason,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps a gateway's refusal to the exception that says which token to renew.
        /// </summary>
        public static Exception ToException(RemoteInvocationException e)
        {
            string tokenId = e.ErrorData?.ToString() ?? "";
            return e.ErrorCode switch
            {
                ClaimsTokenInvalidCode => new ClaimsTokenInvalidException(e.Message, e, tokenId),
                NewClaimsTokenRequiredCode => new NewClaimsTokenRequiredException(e.Message, e, tokenId),
                NewEntitlementTokenRequiredCode => new NewEntitlementTokenRequiredException(e.Message, e, tokenId),
                InvalidDeviceClaimsCode => new InvalidDeviceClaimsException(e.Message, e),
                _ => e
            };
        }
    }
}
