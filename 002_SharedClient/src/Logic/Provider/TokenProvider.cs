using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the tokens of one session in memory and passes the gateways' token news on as events.
/// </summary>
public class TokenProvider : ITokenProvider
{
    public event Action? OnGatewaysUpdated;
    public event Action<string, int>? OnTokenIdUpdated;
    public event Action<(string DebugName, string Id, string Hostname, string ZipPath)>? OnSendLogs;

    public ClaimsToken? ClaimsToken { get; set; }

    /// <summary>
    /// New authentication data bring their claims token with them.
    /// </summary>
    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            if (value?.ClaimsToken != null)
            {
                ClaimsToken = value.ClaimsToken;
            }
        }
    }

    private AuthenticationData? _authenticationData;

    public AuthorizationData? AuthorizationData { get; set; }

    public TokenValidity ClaimsTokenValidity { get; set; }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public (string DebugName, string Id, string Hostname, string ZipPath)? SendLogs
    {
        set
        {
            if (value != null)
            {
                OnSendLogs?.Invoke(value.Value);
            }
        }
    }

    /// <summary>
    /// Sites are keyed by their name, as the gateway logics and the site parser name them.
    /// </summary>
    public EntitlementToken? GetEntitlementToken(string siteId)
    {
        return AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
    }

    public void GatewaysUpdated()
    {
        OnGatewaysUpdated?.Invoke();
    }

    public void UpdateTokenId(string tokenId, int timeLeft)
    {
        OnTokenIdUpdated?.Invoke(tokenId, timeLeft);
    }
}
