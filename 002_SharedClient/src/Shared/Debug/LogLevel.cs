namespace Shared.Debug;

/// <summary>
/// Log levels, from the most verbose to none; a lower value logs more.
/// </summary>
public enum LogLevel
{
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal,
    None
}
