namespace Shared.Debug;

/// <summary>
/// A destination of log lines; Log hands it each line that passes its level.
/// </summary>
public interface ILogger
{
    void Write(LogLevel level, string message);
}
