using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Everything the VPN driver needs to connect: the sites, the client certificate and the CA.
/// </summary>
public class SiteConfig
{
    [JsonPropertyName("sites")]
    public List<Site> Sites { get; set; } = [];

    /// <summary>
    /// The client's VPN certificate with its key, as base64 PKCS#12.
    /// </summary>
    [JsonPropertyName("clientCertificateP12")]
    public string? ClientCertificateP12 { get; set; }

    [JsonPropertyName("caCert")]
    public string? CaCert { get; set; }

    public override string ToString() => $"[SiteConfig: Sites [{string.Join(", ", Sites)}]]";
}
