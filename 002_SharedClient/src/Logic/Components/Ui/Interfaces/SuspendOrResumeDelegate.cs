namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Signals that the client was suspended or resumed.
/// </summary>
public delegate void SuspendOrResumeDelegate();
