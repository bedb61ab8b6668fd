/*
 * Base download-then-install flow shared by the service-side update variants.
 * TriggerVersionUpdateAsync asks the subclass gate, CanTriggerUpdate, and then starts a download
 * into the temp folder. When the download finishes, OnDownloadCompleteAsync records the path and
 * runs the install. Each failure step calls OnUpdateError, and success calls
 * OnUpdateSuccessfullyFinished, so subclasses can release or keep whatever their gate claimed.
 * Both hooks are needed for a subclass to reopen its gate after an update.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Installer;

namespace Stratus.WindowsClient.Updater
{
    public abstract class WindowsServiceVersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly FileDownloader _fileDownloader;
        private string? _filePath;
        private string? _downloadUrl;

        protected abstract string InstallerArgs { get; }

        protected abstract bool CanTriggerUpdate();
        protected abstract void OnUpdateError();
        protected abstract void OnUpdateSuccessfullyFinished();

        protected WindowsServiceVersionUpdateLogic()
        {
            // Downloads go to the user temp path, and both download outcomes are wired here, so no
            // install or error hook fires for a download started before construction ends.
            _fileDownloader = new FileDownloader(Path.GetTempPath());
            _fileDownloader.OnDownloadCompletedAsync += OnDownloadCompleteAsync;
            _fileDownloader.OnDownloadErroredAsync += OnDownloadErrorAsync;
        }

        private async Task OnDownloadCompleteAsync(string filePath, bool forceUpdate, bool cachedFile)
        {
            _filePath = filePath;
            await StartUpdatingAsync(filePath).ConfigureAwait(false);
        }

        private Task OnDownloadErrorAsync(Exception exception)
        {
            // _downloadUrl holds the URL from the latest trigger, for use in this message.
            Log.Error($"Client update download error: {_downloadUrl} , {exception.Message}");
            Log.Debug(exception.ToString());
            OnUpdateError();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A true result means only that the download was started; the install result arrives later
        /// through the hooks. A refused gate returns false and starts no download.
        /// </summary>
        public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
        {
            if (CanTriggerUpdate() == false)
            {
                Log.Warn("Could not trigger update");
                return Task.FromResult(false);
            }

            _downloadUrl = url;
            _fileDownloader.Download(url, forceUpdate);
            return Task.FromResult(true);
        }

        public bool HasPendingVersionUpdate()
        {
            return false;
        }

        /// <summary>
        /// Reinstalls from the last downloaded file. Before any download completes, _filePath is
        /// null, so this fails through the missing-path branch.
        /// </summary>
        public virtual async Task<(bool, ErrorMessage?)> StartUpdatingAsync()
        {
            var result = await StartUpdatingAsync(_filePath).ConfigureAwait(false);
            return (result, result ? null : new ErrorMessage(DisplayMessages.ClientUpdateStartError));
        }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. Order matters: the path
        /// check, certificate verification, installer run and exit-code check must all pass before
        /// the success hook is called.
        /// </summary>
        protected Task<bool> StartUpdatingAsync(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                Log.Error("Update failed, filepath is missing");
                OnUpdateError();
                return Task.FromResult(false);
            }

            if (Verification.VerifyCert(filePath) == false)
            {
                Log.Error("Could not verify certificate to run auto-update");
                OnUpdateError();
                return Task.FromResult(false);
            }

            Log.Info("Run headless installer");
            if (InstallerUtils.RunInstaller(filePath, InstallerArgs, out var exitCode) == false)
            {
                OnUpdateError();
                return Task.FromResult(false);
            }

            if (InstallerUtils.VerifyExitCode(exitCode) == false)
            {
                Log.Error($"Installer failed with exit code: {exitCode}");
                OnUpdateError();
                return Task.FromResult(false);
            }

            OnUpdateSuccessfullyFinished();
            return Task.FromResult(true);
        }

        public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;
    }
}
