namespace Shared.Debug;

/// <summary>
/// Hands each line to every logger it was given; null loggers are skipped.
/// </summary>
public class CompositeLogger : ILogger
{
    private readonly ILogger[] _loggers;

    public CompositeLogger(params ILogger?[] loggers)
    {
        _loggers = loggers.OfType<ILogger>().ToArray();
    }

    public void Write(LogLevel level, string message)
    {
        foreach (var logger in _loggers)
        {
            logger.Write(level, message);
        }
    }
}
