namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Signals that the interface should drop its state.
/// </summary>
public delegate void CleanUpStateDelegate();
