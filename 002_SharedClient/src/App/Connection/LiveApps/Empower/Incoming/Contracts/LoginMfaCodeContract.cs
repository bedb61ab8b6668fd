using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A code or PIN for the second factor of a login.
/// </summary>
public class LoginMfaCodeContract
{
    /// <summary>
    /// The one-time code or the FIDO2 PIN; never logged.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }
}
