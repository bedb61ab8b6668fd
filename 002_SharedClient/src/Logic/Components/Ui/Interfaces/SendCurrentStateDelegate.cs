namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Signals that the interface should be sent the current state.
/// </summary>
public delegate void SendCurrentStateDelegate();
