using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the client starts with the operating system.
/// </summary>
public class SetAutoStartContract
{
    /// <summary>
    /// True to start the client at sign-in.
    /// </summary>
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }
}
