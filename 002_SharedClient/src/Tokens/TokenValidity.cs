namespace Shared.Client.Tokens;

/// <summary>
/// How far a token can still be used.
/// </summary>
public enum TokenValidity
{
    Valid,
    /// <summary>
    /// Still accepted, but a new token should be fetched soon.
    /// </summary>
    Renew,
    Expired
}
