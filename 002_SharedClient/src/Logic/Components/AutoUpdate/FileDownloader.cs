using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads a file into a folder in the background and tells when it is there or why not.
/// </summary>
public class FileDownloader
{
    private static readonly HttpClient HttpClient = new();
    private readonly string _directory;

    public FileDownloader(string directory)
    {
        _directory = directory;
    }

    /// <summary>
    /// Gets the file's path, the force flag of the download, and whether an earlier download of
    /// the same file was used.
    /// </summary>
    public event Func<string, bool, bool, Task>? OnDownloadCompletedAsync;

    public event Func<Exception, Task>? OnDownloadErroredAsync;

    /// <summary>
    /// Starts the download and returns at once. The file is named as the last part of the url; a
    /// file of that name already in the folder is used again unless forceUpdate is set.
    /// </summary>
    public void Download(string url, bool forceUpdate)
    {
        _ = Task.Run(() => DownloadAsync(url, forceUpdate));
    }

    private async Task DownloadAsync(string url, bool forceUpdate)
    {
        try
        {
            var uri = new Uri(url);
            var fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException($"The url '{url}' names no file.");
            }

            Directory.CreateDirectory(_directory);
            var filePath = Path.Combine(_directory, fileName);
            if (File.Exists(filePath) && !forceUpdate)
            {
                Log.Info($"Using the earlier download '{filePath}'.");
                await RaiseCompletedAsync(filePath, forceUpdate, true).ConfigureAwait(false);
                return;
            }

            var partialPath = filePath + ".part";
            using (var response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var target = File.Create(partialPath);
                await response.Content.CopyToAsync(target).ConfigureAwait(false);
            }

            File.Move(partialPath, filePath, true);
            Log.Info($"Downloaded '{url}' to '{filePath}'.");
            await RaiseCompletedAsync(filePath, forceUpdate, false).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            if (OnDownloadErroredAsync != null)
            {
                await OnDownloadErroredAsync(e).ConfigureAwait(false);
            }
        }
    }

    private Task RaiseCompletedAsync(string filePath, bool forceUpdate, bool cachedFile)
    {
        return OnDownloadCompletedAsync?.Invoke(filePath, forceUpdate, cachedFile) ?? Task.CompletedTask;
    }
}
