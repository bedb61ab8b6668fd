using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads a new client version into a folder, checks it, and keeps it until the user starts the
/// installation. Each step's state is reported through UpdateStateChangedAsync.
/// </summary>
public abstract class VersionUpdateLogic : IVersionUpdateLogic
{
    private readonly FileDownloader _fileDownloader;
    private string? _updateLink;

    protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
    {
        SettingsManager = settingsManager;
        InstallerDownloadTempPath = installerDownloadTempPath;
        _fileDownloader = new FileDownloader(installerDownloadTempPath);
        _fileDownloader.OnDownloadCompletedAsync += OnDownloadCompletedAsync;
        _fileDownloader.OnDownloadErroredAsync += OnDownloadErroredAsync;
    }

    protected ISettingsManager SettingsManager { get; }

    /// <summary>
    /// The folder new versions are downloaded to.
    /// </summary>
    protected string InstallerDownloadTempPath { get; }

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public bool HasPendingVersionUpdate()
    {
        return SettingsManager.HasPendingVersionUpdate;
    }

    public async Task<bool> TriggerVersionUpdateAsync(string updateLink, bool forceUpdate)
    {
        if (!OnTriggerUpdate(updateLink))
        {
            Log.Warn("Could not trigger update");
            return false;
        }

        _updateLink = updateLink;
        await RaiseStateChangedAsync(UpdateClientState.Downloading).ConfigureAwait(false);
        _fileDownloader.Download(updateLink, forceUpdate);
        return true;
    }

    public abstract Task<(bool, ErrorMessage?)> StartUpdatingAsync();

    /// <summary>
    /// Says whether a download may start now, and prepares for it.
    /// </summary>
    protected abstract bool OnTriggerUpdate(string url);

    /// <summary>
    /// Keeps the path of a checked installer for StartUpdatingAsync.
    /// </summary>
    protected abstract void OnDownloadComplete(string filePath);

    /// <summary>
    /// True when the installer is signed by the maker.
    /// </summary>
    protected abstract bool VerifyInstaller(string filePath);

    private async Task OnDownloadCompletedAsync(string filePath, bool forceUpdate, bool cachedFile)
    {
        if (!VerifyInstaller(filePath))
        {
            Log.Error($"The downloaded installer '{filePath}' could not be verified.");
            await RaiseStateChangedAsync(UpdateClientState.Error).ConfigureAwait(false);
            return;
        }

        OnDownloadComplete(filePath);
        SettingsManager.HasPendingVersionUpdate = true;
        await RaiseStateChangedAsync(UpdateClientState.Complete).ConfigureAwait(false);
    }

    private Task OnDownloadErroredAsync(Exception exception)
    {
        Log.Error($"Client update download error: {_updateLink}, {exception.Message}");
        return RaiseStateChangedAsync(UpdateClientState.Error);
    }

    private Task RaiseStateChangedAsync(UpdateClientState state)
    {
        var result = new UpdateClientResult
        {
            State = state,
            UpdateLink = _updateLink,
            StartUpdateAction = StartUpdating,
        };
        return UpdateStateChangedAsync?.Invoke(result) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Starts the installation for the user's answer to the update action.
    /// </summary>
    private bool StartUpdating(out ErrorMessage errorMessage)
    {
        var (started, error) = StartUpdatingAsync().GetAwaiter().GetResult();
        errorMessage = error;
        return started;
    }
}
