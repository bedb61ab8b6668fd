using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds the tokens of one session and tells how far they can still be used.
/// </summary>
public interface ITokenProvider
{
    ClaimsToken? ClaimsToken { get; set; }

    AuthenticationData? AuthenticationData { get; set; }

    AuthorizationData? AuthorizationData { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    /// <summary>
    /// The logs packaged for upload: the requester's name, the upload id, the host and the archive.
    /// </summary>
    (string DebugName, string Id, string Hostname, string ZipPath)? SendLogs { set; }

    EntitlementToken? GetEntitlementToken(string siteId);

    /// <summary>
    /// Tells listeners that the gateway list of a site changed in place.
    /// </summary>
    void GatewaysUpdated();

    /// <summary>
    /// A gateway says the token with this id runs out in timeLeft seconds (0: now).
    /// </summary>
    void UpdateTokenId(string tokenId, int timeLeft);
}
