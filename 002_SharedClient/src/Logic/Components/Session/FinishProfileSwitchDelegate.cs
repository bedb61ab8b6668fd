namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Raised when a profile switch has ended, whatever its outcome.
/// </summary>
public delegate void FinishProfileSwitchDelegate();
