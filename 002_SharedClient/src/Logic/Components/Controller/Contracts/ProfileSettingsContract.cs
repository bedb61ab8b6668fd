/*
 * Maps the controller's JSON profile settings through System.Text.Json property names; ToString
 * prints the flags and each profile.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profiles an administrator pushes to the client, with whether they are enforced.
/// </summary>
public class ProfileSettingsContract
{
    [JsonPropertyName("controlledByAdmin")]
    public bool ControlledByAdmin { get; set; }

    [JsonPropertyName("force")]
    public bool Force { get; set; }

    [JsonPropertyName("silent")]
    public bool Silent { get; set; }

    /// <summary>
    /// Starts empty, so an answer without "profiles" leaves an empty list.
    /// </summary>
    [JsonPropertyName("profiles")]
    public List<ProfileConfigurationContract> Profiles { get; set; } = [];

    /// <summary>
    /// Two profiles print as "Profiles [[Profile: …], [Profile: …]]"; none prints "Profiles []".
    /// </summary>
    public override string ToString() =>
        $"[ProfileSettings: ControlledByAdmin {ControlledByAdmin}, Force {Force}, Silent {Silent}, Profiles [{string.Join(", ", Profiles)}]]";
}
