using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A step of the certificate login; the step is told by the field that is set.
/// </summary>
public class LoginCertificateContract
{
    /// <summary>
    /// Thumbprint of the chosen certificate.
    /// </summary>
    [JsonPropertyName("thumbprint")]
    public string? Thumbprint { get; set; }

    /// <summary>
    /// PIN of the chosen certificate; never logged.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }

    /// <summary>
    /// True when the PIN entry is cancelled.
    /// </summary>
    [JsonPropertyName("cancelPin")]
    public bool CancelPin { get; set; }

    /// <summary>
    /// True to read the list of certificates again.
    /// </summary>
    [JsonPropertyName("refresh")]
    public bool Refresh { get; set; }
}
