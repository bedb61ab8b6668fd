namespace Shared.Client.App.Connection;

/// <summary>
/// What the UI sends when it is ready.
/// </summary>
public class ReadyParams
{
    /// <summary>
    /// Whether to log in by itself.
    /// </summary>
    public bool AutoLogin { get; set; }

    /// <summary>
    /// The stored settings a web UI kept from an earlier run, if any.
    /// </summary>
    public string? StoredSettingsBlob { get; set; }
}
