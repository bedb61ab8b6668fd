using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

/// <summary>
/// Packs the log files, and what the current session adds to them, into a zip archive.
/// </summary>
public class LogPackageHandler
{
    private const string AppShortcutsFileName = "appShortcuts.json";

    private readonly string _logsDirectory;

    /// <summary>
    /// Called with the package folder before it is zipped; the current session writes its own
    /// information there and returns its app shortcuts.
    /// </summary>
    public event Func<string, AppShortcutStore>? OnSaveLogs;

    /// <summary>
    /// Packs the logs of the program's log folder (the user's application data, Evsatix/Logs).
    /// </summary>
    public LogPackageHandler()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evsatix", "Logs"))
    {
    }

    public LogPackageHandler(string logsDirectory)
    {
        _logsDirectory = logsDirectory;
    }

    /// <summary>
    /// Returns the path of the archive, in the temporary folder. The caller owns it.
    /// </summary>
    public Task<string> SaveLogsAsync()
    {
        return Task.Run(() =>
        {
            var name = $"evsatix-logs-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
            var packageDirectory = Path.Combine(Path.GetTempPath(), name);
            var zipPath = packageDirectory + ".zip";
            Directory.CreateDirectory(packageDirectory);
            try
            {
                if (Directory.Exists(_logsDirectory))
                {
                    foreach (var logFile in Directory.EnumerateFiles(_logsDirectory, "*.log*"))
                    {
                        CopyShared(logFile, Path.Combine(packageDirectory, Path.GetFileName(logFile)));
                    }
                }

                var appShortcutStore = OnSaveLogs?.Invoke(packageDirectory);
                if (appShortcutStore != null)
                {
                    File.WriteAllText(Path.Combine(packageDirectory, AppShortcutsFileName),
                        appShortcutStore.ToJson(Serializer.IndentedJson));
                }

                ZipFile.CreateFromDirectory(packageDirectory, zipPath);
                Log.Info($"Logs saved to '{zipPath}'.");
                return zipPath;
            }
            finally
            {
                Directory.Delete(packageDirectory, true);
            }
        });
    }

    /// <summary>
    /// Log files are still open for writing, so they are read with shared access.
    /// </summary>
    private static void CopyShared(string source, string destination)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = File.Create(destination);
        input.CopyTo(output);
    }
}
