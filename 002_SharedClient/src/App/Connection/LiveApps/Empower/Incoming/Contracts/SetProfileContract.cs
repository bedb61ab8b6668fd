using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The profile chosen in the UI.
/// </summary>
public class SetProfileContract
{
    /// <summary>
    /// Id of the profile to use.
    /// </summary>
    [JsonPropertyName("profile")]
    public string? Profile { get; set; }
}
