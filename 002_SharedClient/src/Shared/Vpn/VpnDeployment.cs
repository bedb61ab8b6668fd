using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// What a VPN device is to set up: the sites with their gateways and routes, and the DNS and
/// proxy auto-config settings. Two deployments are equal when they serialize alike.
/// </summary>
public class VpnDeployment
{
    [JsonPropertyName("Sites")]
    public List<VpnSite> Sites { get; set; } = new();

    [JsonPropertyName("DnsServers")]
    public List<string>? DnsServers { get; set; }

    [JsonPropertyName("SearchDomains")]
    public List<string>? SearchDomains { get; set; }

    [JsonPropertyName("ProxyAutoConfigUrl")]
    public string? ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("ProxyAutoConfigUrlPersist")]
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override bool Equals(object? obj)
    {
        return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
    }

    public override int GetHashCode()
    {
        return Serializer.ToJson(this).GetHashCode();
    }
}
