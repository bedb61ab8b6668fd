using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components;

/// <summary>
/// Packs the client's logs into one zip file for support.
/// </summary>
public class LogPackageHandler
{
    private readonly string _logDirectory;

    /// <param name="logDirectory">The folder the client writes its logs to.</param>
    public LogPackageHandler(string logDirectory)
    {
        _logDirectory = logDirectory;
    }

    /// <summary>
    /// Asked for more to put in the package: gets the folder the package is made from, may write
    /// files to it, and returns the app shortcuts to add.
    /// </summary>
    public event Func<string, AppShortcutStore> OnSaveLogs;

    /// <summary>
    /// Makes the package in the temporary folder and returns its path. The package holds the log
    /// files, what the OnSaveLogs handler added, and the app shortcuts.
    /// </summary>
    public Task<string> SaveLogsAsync()
    {
        return Task.Run(SaveLogs);
    }

    private string SaveLogs()
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var packageDirectory = Path.Combine(Path.GetTempPath(), $"evsatix-logs-{stamp}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(packageDirectory);
        try
        {
            CopyLogFiles(packageDirectory);

            var appShortcutStore = OnSaveLogs?.Invoke(packageDirectory);
            if (appShortcutStore != null)
            {
                File.WriteAllText(Path.Combine(packageDirectory, "app-shortcuts.json"),
                    appShortcutStore.ToJson(Serializer.IndentedJson));
            }

            var packagePath = Path.Combine(Path.GetTempPath(), $"evsatix-logs-{stamp}.zip");
            File.Delete(packagePath);
            ZipFile.CreateFromDirectory(packageDirectory, packagePath);
            Log.Info($"Log package saved to '{packagePath}'.");
            return packagePath;
        }
        finally
        {
            Directory.Delete(packageDirectory, true);
        }
    }

    /// <summary>
    /// Log files are copied with shared reading, because the running client keeps writing them.
    /// </summary>
    private void CopyLogFiles(string packageDirectory)
    {
        if (!Directory.Exists(_logDirectory))
        {
            Log.Warn($"Log folder '{_logDirectory}' does not exist.");
            return;
        }

        var logsDirectory = Path.Combine(packageDirectory, "logs");
        Directory.CreateDirectory(logsDirectory);
        foreach (var logFile in Directory.EnumerateFiles(_logDirectory, "*.log*"))
        {
            using var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var target = File.Create(Path.Combine(logsDirectory, Path.GetFileName(logFile)));
            source.CopyTo(target);
        }
    }
}
