using Shared.Debug;

namespace Shared.Client.Service.Logging;

public static class LogLevelExtensions
{
    /// <summary>
    /// The LogLevel named by the text, case ignored, or null when it names none.
    /// </summary>
    public static LogLevel? ToLogLevel(this string text)
    {
        return Enum.TryParse(text, true, out LogLevel level) && Enum.IsDefined(level) ? level : null;
    }
}
