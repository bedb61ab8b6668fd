/*
 * Drives one gateway connection through repeated Process calls. Once the tunnel back-off allows,
 * it opens a control channel and asks the gateway for a session with the current claims and
 * entitlement tokens. It then polls for the answer without blocking. A refusal or error starts the
 * session back-off and may mark a token for renewal at the token provider, while a grant resets
 * both back-offs. A lost channel or ForceReconnect drops the connection and all session state,
 * then restarts the tunnel back-off.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway;

/// <summary>
/// Keeps the control channel and the session with one gateway of a site, reconnecting with back-off.
/// </summary>
public class GatewayLogic : IGatewayLogic, IDisposable
{
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ControlChannelFactory _controlChannelFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    /// <summary>
    /// Spaces out repeated session requests for unchanged tokens. It is reset when a channel opens
    /// and when a session is granted.
    /// </summary>
    private readonly RetryTimerIncreasing _sessionRequestBackOffRetryTimer;
    private readonly RetryTimerIncreasing _dataTunnelReconnectBackOffRetryTimer;

    private ControlChannelConnection? _connection;
    /// <summary>
    /// Volatile so that a request set from another thread is seen by the next Process. Only Process
    /// reads and clears it.
    /// </summary>
    private volatile bool _reconnectRequested;
    /// <summary>
    /// True from sending a session request until its result is collected. While it is true, Process
    /// sends no further request.
    /// </summary>
    private bool _requestPending;

    /// <summary>
    /// The tokens the gateway last granted a session for, or was last asked with.
    /// </summary>
    private string? _sessionClaimsToken;
    /// <summary>
    /// Both remembered tokens are cleared on close, so a new channel never counts as already having
    /// asked.
    /// </summary>
    private string? _sessionEntitlementToken;

    public GatewayLogic(string siteId, string gatewayName, string debugName, ControlChannelFactory controlChannelFactory,
        ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer,
        RetryTimerIncreasing sessionRequestBackOffRetryTimer, RetryTimerIncreasing dataTunnelReconnectBackOffRetryTimer)
    {
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _controlChannelFactory = controlChannelFactory;
        _tokenProvider = tokenProvider;
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
        _sessionRequestBackOffRetryTimer = sessionRequestBackOffRetryTimer;
        _dataTunnelReconnectBackOffRetryTimer = dataTunnelReconnectBackOffRetryTimer;
    }

    public string SiteId => _siteId;

    public string GatewayName => _gatewayName;

    /// <summary>
    /// True while the gateway grants the session for the current tokens.
    /// </summary>
    public bool SessionGranted { get; private set; }

    /// <summary>
    /// The open control channel; null while reconnecting.
    /// </summary>
    public ControlChannelConnection? Connection => _connection;

    public void ForceReconnect()
    {
        // Only a flag: the channel is closed at the start of the next Process, not here.
        _reconnectRequested = true;
    }

    /// <summary>
    /// One pass: reopens a lost control channel after the tunnel back-off, collects the session
    /// answer and asks again whenever the tokens changed or a refusal's back-off ran out.
    /// </summary>
    public void Process(Time currentTime)
    {
        // A channel that closed on its own is handled exactly like a requested reconnect.
        if (_reconnectRequested || _connection is { Closed: true })
        {
            _reconnectRequested = false;
            Log.Info(_debugName.CreateCallerLog($"Control channel to '{_gatewayName}' lost; reconnecting."));
            CloseConnection();
            // Restarting the tunnel back-off here delays the new channel until that timer runs
            // out.
            _dataTunnelReconnectBackOffRetryTimer.RestartTimer(currentTime);
        }

        if (_connection == null)
        {
            // While the tunnel back-off is still running, nothing else happens in this pass.
            if (!_dataTunnelReconnectBackOffRetryTimer.HasTimedOut(currentTime)) return;

            _connection = _controlChannelFactory.Create(this);
            _sessionRequestBackOffRetryTimer.Reset();
            // A fresh channel starts with an idle session back-off, so its first request is not
            // delayed by earlier refusals.
            _sessionRequestBackOffRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        }

        if (_requestPending)
        {
            // The answer has not arrived yet, so return and check again on the next pass.
            if (!_connection.RequestHandler.ResultCollected()) return;

            _requestPending = false;
            CollectSessionResult(currentTime);
        }

        string? claimsToken = _tokenProvider.ClaimsToken?.Token;
        EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        // Without both tokens no request can be made. Whatever was granted or refused before stays
        // as it is.
        if (claimsToken == null || entitlementToken == null) return;

        // Example: a session was granted for claims A and entitlement E, and the provider now
        // holds claims B. tokensChanged is true, so a new request goes out even while the session
        // back-off is running. After a close both remembered tokens are null, so the first pass
        // with tokens always asks.
        bool tokensChanged = claimsToken != _sessionClaimsToken || entitlementToken.Token != _sessionEntitlementToken;
        if (SessionGranted && !tokensChanged) return;
        // A refusal for the same tokens waits for the session back-off; new tokens skip that wait.
        if (!tokensChanged && !_sessionRequestBackOffRetryTimer.HasTimedOut(currentTime)) return;

        Log.Info(_debugName.CreateCallerLog($"Requesting a session from '{_gatewayName}'."));
        // Remembered before sending, so a refusal counts against these tokens and they are not
        // retried until the back-off runs out.
        _sessionClaimsToken = claimsToken;
        _sessionEntitlementToken = entitlementToken.Token;
        _requestPending = true;
        _connection.Gateway.RequestSession(claimsToken, entitlementToken.Token, _connection.RequestHandler.CreateRequest());
    }

    private void CollectSessionResult(Time currentTime)
    {
        try
        {
            // GetResult either reports the answer or throws. Every catch below records a refusal,
            // and some also mark a token for renewal.
            SessionGranted = _connection!.RequestHandler.GetResult();
            if (SessionGranted)
            {
                Log.Info(_debugName.CreateCallerLog($"Session granted by '{_gatewayName}'."));
                _sessionRequestBackOffRetryTimer.Reset();
                // A grant also resets the tunnel back-off, so delays built up by earlier
                // reconnects do not carry over.
                _dataTunnelReconnectBackOffRetryTimer.Reset();
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Session refused by '{_gatewayName}'."));
        }
        catch (ClaimsTokenInvalidException e)
        {
            SessionGranted = false;
            Log.Warn(_debugName.CreateCallerLog($"Claims token [{e.TokenId}] refused: {e.Message}"));
            // Reports the claims token as expired to the token provider. If the token then
            // changes, the next pass requests at once instead of waiting for the back-off.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
        }
        catch (NewClaimsTokenRequiredException e)
        {
            SessionGranted = false;
            Log.Info(_debugName.CreateCallerLog($"A new claims token is required [{e.TokenId}]: {e.Message}"));
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Renew;
        }
        catch (NewEntitlementTokenRequiredException e)
        {
            SessionGranted = false;
            Log.Info(_debugName.CreateCallerLog($"A new entitlement token is required [{e.TokenId}]: {e.Message}"));
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Renew;
        }
        catch (Exception e)
        {
            SessionGranted = false;
            Log.Warn(_debugName.CreateCallerLog($"Session request to '{_gatewayName}' failed: {e.Message}"));
        }

        // Reached after every refusal and error, never after a grant, because the grant path
        // returns early.
        _sessionRequestBackOffRetryTimer.RestartTimer(currentTime);
    }

    private void CloseConnection()
    {
        // Clears the session state before disposing, so a later channel starts out neither asked
        // nor granted.
        SessionGranted = false;
        _requestPending = false;
        _sessionClaimsToken = null;
        _sessionEntitlementToken = null;
        _connection?.Dispose();
        _connection = null;
    }

    public void Dispose()
    {
        // Disposing goes through CloseConnection, so it also clears the session state.
        CloseConnection();
    }
}
