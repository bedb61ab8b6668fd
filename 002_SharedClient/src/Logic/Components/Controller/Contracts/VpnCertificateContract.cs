using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A VPN certificate request (the public key) and its answer (the signed certificate, base64 DER).
/// </summary>
public class VpnCertificateContract
{
    [JsonPropertyName("publicKey")]
    public string? PublicKey { get; set; }

    [JsonPropertyName("certificate")]
    public string? Certificate { get; set; }
}
