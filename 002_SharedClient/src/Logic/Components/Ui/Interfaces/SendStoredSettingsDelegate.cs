namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Hands the interface the secure storage blob it keeps and gives back on the next start.
/// </summary>
public delegate void SendStoredSettingsDelegate(string blob);
