namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Signals that the interface is ready.
/// </summary>
public delegate void ReadyDelegate();
