using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A certificate PIN given for the user action with the given id.
/// </summary>
public class RespondCertificatePinContract
{
    /// <summary>
    /// Id of the user action.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The PIN; never logged.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }
}
