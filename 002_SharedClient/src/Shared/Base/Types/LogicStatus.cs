namespace Shared.Base.Types;

/// <summary>
/// Whether a logic still has work to do (Working) or waits for something to happen (Idle).
/// </summary>
public enum LogicStatus
{
    Working,
    Idle
}
