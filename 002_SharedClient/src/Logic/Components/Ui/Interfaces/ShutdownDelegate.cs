namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Signals that the client is shutting down.
/// </summary>
public delegate void ShutdownDelegate();
