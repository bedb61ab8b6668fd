using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's answer to an authorization: one entitlement token per site, and the settings
/// that come with them.
/// </summary>
public class AuthorizationData
{
    [JsonPropertyName("tokens")]
    public List<EntitlementToken> Tokens { get; set; } = [];

    [JsonPropertyName("siteEntitlements")]
    public SiteEntitlements[] SiteEntitlements { get; set; } = [];

    [JsonPropertyName("ringfenceRules")]
    public List<JsonElement>? RingfenceRules { get; set; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string? ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigPersist")]
    public bool ProxyAutoConfigPersist { get; set; }

    [JsonPropertyName("trustedNetworkCheckDnsSuffix")]
    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    [JsonPropertyName("clientSettings")]
    public ClientSettings? ClientSettings { get; set; }

    [JsonPropertyName("profileSettings")]
    public ProfileSettingsContract? ProfileSettings { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("messageOfTheDay")]
    public string? MessageOfTheDay { get; set; }

    /// <summary>
    /// The client version the controller offers, when it offers one.
    /// </summary>
    [JsonPropertyName("clientUpdate")]
    public ClientUpdateContract? ClientUpdate { get; set; }

    /// <summary>
    /// A new claims token, when the controller renewed it with the authorization.
    /// </summary>
    [JsonPropertyName("claimsToken")]
    public ClaimsToken? ClaimsToken { get; set; }
}
