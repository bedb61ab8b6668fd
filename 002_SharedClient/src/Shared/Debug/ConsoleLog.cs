namespace Shared.Debug;

/// <summary>
/// Writes log lines to the console; with useErrorStream, Warn and above go to standard error.
/// </summary>
public class ConsoleLog : ILogger
{
    private readonly bool _useErrorStream;

    public ConsoleLog(bool useErrorStream)
    {
        _useErrorStream = useErrorStream;
    }

    public void Write(LogLevel level, string message)
    {
        var writer = _useErrorStream && level >= LogLevel.Warn ? Console.Error : Console.Out;
        writer.WriteLine(message);
    }
}
