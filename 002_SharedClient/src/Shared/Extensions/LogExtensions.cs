namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// Prefixes a log message with the name of the object that logs it.
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message)
    {
        return $"[{debugName}] {message}";
    }
}
