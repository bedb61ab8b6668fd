using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// Client settings the administrator forces through the controller; null means not forced.
/// </summary>
public class ClientSettings
{
    [JsonPropertyName("keepMeSignedIn")]
    public bool? KeepMeSignedIn { get; set; }

    public override string ToString() => $"[ClientSettings: KeepMeSignedIn {KeepMeSignedIn}]";
}
