/*
 * Sends log lines to one process-wide Logger. Each level method gets the caller's file, member and
 * line from compiler attributes and passes them to Write. Write drops the line if no Logger is set
 * or the level is below Level, and otherwise formats a timestamped line. Level and Logger are
 * static, so every caller shares them.
 */
using System.Runtime.CompilerServices;

namespace Shared.Debug;

/// <summary>
/// The process-wide log: lines below Level are dropped, the others go to Logger with the caller's
/// file, member and line.
/// </summary>
public static class Log
{
    /// <summary>
    /// Starts at Info, so Dump, Trace and Debug lines are dropped until Level is lowered.
    /// </summary>
    private static LogLevel _level = LogLevel.Info;

    public static event Action<LogLevel>? OnLogLevelChanged;

    public static ILogger? Logger { get; set; }

    public static LogLevel Level
    {
        get => _level;
        set
        {
            // Setting the level it already has returns early, so OnLogLevelChanged fires only on a
            // real change.
            if (_level == value)
            {
                return;
            }

            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// A lower value logs more, so at Info (3) this is false, and at Debug (2), Trace or Dump it is
    /// true.
    /// </summary>
    public static bool IsDebugEnabled => _level <= LogLevel.Debug;

    public static bool IsTraceEnabled => _level <= LogLevel.Trace;

    public static void Dump(string message, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
        Write(LogLevel.Dump, message, file, member, line);

    public static void Trace(string message, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
        Write(LogLevel.Trace, message, file, member, line);

    public static void Debug(string message, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
        Write(LogLevel.Debug, message, file, member, line);

    public static void Info(string message, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
        Write(LogLevel.Info, message, file, member, line);

    public static void Warn(string message, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
        Write(LogLevel.Warn, message, file, member, line);

    public static void Error(string message, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
        Write(LogLevel.Error, message, file, member, line);

    public static void Fatal(string message, [CallerFilePath] string file = "",
        [CallerMemberName] string member = "", [CallerLineNumber] int line = 0) =>
        Write(LogLevel.Fatal, message, file, member, line);

    private static void Write(LogLevel level, string message, string file, string member, int line)
    {
        // Logger is read once into a local, so the null check and the Write call use the same
        // instance.
        var logger = Logger;
        // With Level at Warn (4), an Info line (3) is dropped. A line at None is never written,
        // whatever Level is.
        if (logger is null || level < _level || level == LogLevel.None)
        {
            return;
        }

        // The file name alone, whichever separator the building machine used.
        var fileName = file[(file.LastIndexOfAny(['/', '\\']) + 1)..];
        // The time is local, to the millisecond, and is followed by the level's name, then
        // "file:line member", then the message.
        logger.Write(level, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{fileName}:{line} {member}] {message}");
    }
}
