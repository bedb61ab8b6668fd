using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// What the client authenticates with: the identity provider, the proof it has for it, the device
/// and the on-boarding cookie of an earlier second factor. Also the body of the on-boarding calls,
/// which add the code the user typed.
/// </summary>
public class ClaimsTokenRequestContract
{
    [JsonPropertyName("providerName")]
    public string ProviderName { get; set; } = "";

    [JsonPropertyName("providerType")]
    public string ProviderType { get; set; } = "";

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("samlToken")]
    public string? SamlToken { get; set; }

    /// <summary>
    /// The thumbprint of the user's certificate.
    /// </summary>
    [JsonPropertyName("certificate")]
    public string? Certificate { get; set; }

    /// <summary>
    /// The user's certificate, base64 DER.
    /// </summary>
    [JsonPropertyName("certificateDer")]
    public string? CertificateDer { get; set; }

    /// <summary>
    /// The certificate key's SHA-512 RSA signature of the certificate, base64; null when the key
    /// could not sign.
    /// </summary>
    [JsonPropertyName("signature")]
    public string? Signature { get; set; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("os")]
    public string? Os { get; set; }

    [JsonPropertyName("onBoardingCookie")]
    public string? OnBoardingCookie { get; set; }

    [JsonPropertyName("otp")]
    public string? Otp { get; set; }

    [JsonPropertyName("radiusState")]
    public string? RadiusState { get; set; }
}
