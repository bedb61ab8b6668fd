namespace Shared.Debug;

/// <summary>
/// Appends log lines to "&lt;name&gt;.log" in the given folder.
/// </summary>
public class FileLog : ILogger
{
    private readonly object _lock = new();
    private readonly string _path;

    public FileLog(string directory, string name)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, name + ".log");
    }

    public void Write(LogLevel level, string message)
    {
        lock (_lock)
        {
            File.AppendAllText(_path, message + Environment.NewLine);
        }
    }
}
