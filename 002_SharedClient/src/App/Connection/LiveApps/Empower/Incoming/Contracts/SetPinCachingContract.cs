using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the PIN of a certificate is kept between logins.
/// </summary>
public class SetPinCachingContract
{
    /// <summary>
    /// True to keep the PIN.
    /// </summary>
    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; set; }
}
