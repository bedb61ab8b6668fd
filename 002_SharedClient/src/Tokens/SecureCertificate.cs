using System.Text.Json.Serialization;
using Shared.Cryptography.Interface.Certificate;

namespace Shared.Client.Tokens;

/// <summary>
/// A user certificate from the system store that can sign a login, described for the UI. The
/// private key stays in the store; the signer finds it by Id (the thumbprint).
/// </summary>
public class SecureCertificate
{
    private readonly ISignableSecureCertificate _signer;

    public SecureCertificate(ISignableSecureCertificate signer)
    {
        _signer = signer;
    }

    [JsonIgnore]
    public ISignableSecureCertificate Signer => _signer;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("issuer")]
    public string? Issuer { get; set; }

    [JsonPropertyName("subjectAlternativeName")]
    public string? SubjectAlternativeName { get; set; }

    [JsonPropertyName("purpose")]
    public string? Purpose { get; set; }

    [JsonPropertyName("validFrom")]
    public DateTime ValidFrom { get; set; }

    [JsonPropertyName("validTo")]
    public DateTime ValidTo { get; set; }

    [JsonPropertyName("template")]
    public string? Template { get; set; }

    /// <summary>
    /// The PIN kept while PIN caching is on.
    /// </summary>
    [JsonIgnore]
    public string? CachedPin { get; set; }

    public void RemoveCertificatePin()
    {
        CachedPin = null;
    }

    public override string ToString() => $"[Certificate: Name '{Name}', Id '{Id}']";
}
