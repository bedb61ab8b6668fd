using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// A profile of the setup as the UI lists it; the id is what setProfile and removeProfile take.
/// </summary>
public class ProfileView
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }
}
