/*
 * User-side update logic: it prepares the download folder, verifies and remembers the downloaded
 * installer, and asks the update service to run it rather than running it directly. The downloaded
 * path is stored in the settings, so StartUpdatingAsync reads it from there later. A connection
 * failure returns a service error message. A refused or failed request returns an update-start
 * error message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsVersionUpdateLogic : VersionUpdateLogic
    {
        private SettingsManager _settingsManager;

        public WindowsVersionUpdateLogic(SettingsManager settingsManager, string installerDownloadTempPath)
            : base(settingsManager, installerDownloadTempPath)
        {
            _settingsManager = settingsManager;
        }

        protected override bool OnTriggerUpdate(string url)
        {
            // The folder is created on demand; a creation failure refuses the trigger instead of
            // throwing.
            if (!Directory.Exists(InstallerDownloadTempPath))
            {
                try
                {
                    Filesystem.CreateDirectory(InstallerDownloadTempPath);
                }
                catch (Exception e)
                {
                    Log.Warn($"Could not find or create path {InstallerDownloadTempPath} with reason {e.Message}");
                    return false;
                }
            }

            // The trigger is refused when the download folder is a link, even if it already
            // existed.
            if (InstallerDownloadTempPath.IsLink(false))
            {
                Log.Warn($"Bad permissions on path {InstallerDownloadTempPath}");
                return false;
            }

            return true;
        }

        protected override void OnDownloadComplete(string filePath)
        {
            // The settings value is what StartUpdatingAsync later reads and checks for existence.
            _settingsManager.UpdateExecutableName = filePath;
        }

        protected override bool VerifyInstaller(string filePath)
        {
            return Verification.VerifyCert(filePath);
        }

        public override async Task<(bool, ErrorMessage?)> StartUpdatingAsync()
        {
            var updateFilePath = _settingsManager.UpdateExecutableName;
            if (File.Exists(updateFilePath) == false)
            {
                Log.Error($"Could not start update because installer executable could not be found in path '{updateFilePath}'");
                return (false, new ErrorMessage(DisplayMessages.ClientUpdateStartError));
            }

            // The connection is disposed at the end of the method whichever way it returns.
            using var updaterClientConnection = new UpdaterClient();
            try
            {
                updaterClientConnection.Start();
            }
            catch (Exception e)
            {
                Log.Warn($"Could not start connection to update service with reason: '{e.Message}'");
                return (false, new ErrorMessage(DisplayMessages.ClientUpdateServiceError));
            }

            try
            {
                // The pending flag is cleared before the request is sent, so it stays cleared even
                // if the service refuses or the send throws.
                _settingsManager.HasPendingVersionUpdate = false;
                if (await updaterClientConnection.TryUpdateAsync(updateFilePath).ConfigureAwait(false))
                {
                    return (true, null);
                }
                Log.Warn($"Update service could not start the installer, check service logs");
            }
            catch (Exception e)
            {
                Log.Warn($"Could not send update message to service with reason {e.Message}");
            }

            return (false, new ErrorMessage(DisplayMessages.ClientUpdateStartError));
        }
    }
}
