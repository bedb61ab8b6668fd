using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// Tells the VPN driver that the control channel to a gateway of a site was lost.
/// </summary>
public class DisconnectedGateway(string siteName, string gatewayName)
{
    [JsonPropertyName("site")]
    public string SiteName { get; } = siteName;

    [JsonPropertyName("gateway")]
    public string GatewayName { get; } = gatewayName;

    public override string ToString() => $"[DisconnectedGateway: Site '{SiteName}', Gateway '{GatewayName}']";
}
