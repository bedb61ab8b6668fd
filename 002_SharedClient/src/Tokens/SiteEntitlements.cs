/*
 * Pairs a site with its entitlements as JSON and renders both as one log line.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlements granted on one site.
/// </summary>
public class SiteEntitlements
{
    [JsonPropertyName("siteName")]
    public string SiteName { get; set; } = "";

    [JsonPropertyName("entitlements")]
    public List<Entitlement> Entitlements { get; set; } = [];

    /// <summary>
    /// Two entitlements A and B give: Site 'S': 2 entitlement(s) [A, B].
    /// </summary>
    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {Entitlements.Count} entitlement(s) [{string.Join(", ", Entitlements.Select(e => e.Name))}]";
}
