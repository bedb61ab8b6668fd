namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// What the interface sends when it is ready: whether to log in by itself, and the secure storage
/// blob it kept from an earlier run, if any.
/// </summary>
public class ReadyParams
{
    public bool AutoLogin { get; set; }

    public string StoredSettingsBlob { get; set; }
}
