/*
 * Holds one site's deployment data, read-only after construction, with each property mapped to a
 * fixed camel-case JSON name. The constructor stores the lists it is given by reference, so
 * changes the caller makes to them later show through the getters.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site the client is entitled to, as it is deployed to the VPN driver.
/// </summary>
public class Site
{
    public Site(string name, string? allocatedIpv4, string? allocatedIpv6, List<Gateway.Types.Gateway> gateways,
        List<ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes,
        List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
    {
        Name = name;
        AllocatedIpv4 = allocatedIpv4;
        AllocatedIpv6 = allocatedIpv6;
        Gateways = gateways;
        ConnectionBrokers = connectionBrokers;
        EntitlementBasedRouting = entitlementBasedRouting;
        Routes = routes;
        ExcludedRoutes = excludedRoutes;
        SpaConfigWithMode = spaConfigWithMode;
    }

    [JsonPropertyName("name")]
    public string Name { get; }

    [JsonPropertyName("allocatedIpv4")]
    public string? AllocatedIpv4 { get; }

    [JsonPropertyName("allocatedIpv6")]
    public string? AllocatedIpv6 { get; }

    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway> Gateways { get; }

    [JsonPropertyName("connectionBrokers")]
    public List<ConnectionBroker> ConnectionBrokers { get; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; }

    [JsonPropertyName("routes")]
    public List<string> Routes { get; }

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; }

    /// <summary>
    /// The JSON key is "spa", not the property name, so a serializer writes or expects that key.
    /// </summary>
    [JsonPropertyName("spa")]
    public SpaConfigWithMode SpaConfigWithMode { get; }

    /// <summary>
    /// Only the name and gateways are printed, each gateway through its own ToString and joined
    /// with commas; an empty list gives "Gateways []".
    /// </summary>
    public override string ToString() => $"[Site: Name '{Name}', Gateways [{string.Join(", ", Gateways)}]]";
}
