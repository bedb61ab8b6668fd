/*
 * Validates an installer file, copies it to a temp location with restricted permissions and runs
 * it in the background while an updater UI shows progress and offers retries. RunFromPath uses a
 * lock and an in-progress flag so that only one installation is accepted at a time. Copy,
 * permission and signature checks run synchronously under that lock, and only a verified copy is
 * handed to a background task. That task closes the running client, starts the UI and runs the
 * installer up to 15 times with user-confirmed retries and back-off. It then clears the flag and
 * raises OnInstallationEnded. The UI, runner, process controller and sleeper are supplied through
 * the constructor.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Utility;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.Updater.Service
{
	public class Installer : IInstaller, IDisposable
	{
		// Max size allowed in MB, used in the log message.
		private static readonly decimal AllowedMaxFileSizeMb = Math.Ceiling(AllowedMaxFileSize / 1000m / 1000m);
		/// <summary>
		/// AllowedMaxFileSizeMb divides by 1,000,000 rather than 1024², so this limit is logged as
		/// Math.Ceiling(157.2864) = 158 MB.
		/// </summary>
		private const long AllowedMaxFileSize = 157286400; // 157286400 bytes ≈ 150 mb

		// State
		private readonly object _installationLock;
		/// <summary>
		/// The flag is set under _installationLock when a request is accepted. It is cleared after
		/// a failed or throwing verification, after the background installation finishes, or by
		/// Dispose.
		/// </summary>
		private bool _installationInProgress;

		/// <summary>
		/// Raised when an accepted installation has ended, whether it succeeded or not.
		/// </summary>
		public event Action? OnInstallationEnded;

		// Constants
		private const int InstallerCopyMaxRetries = 3;
		/// <summary>
		/// This is the number of milliseconds slept after a failed copy, both in the outer retry
		/// loop and inside RobustCopy.
		/// </summary>
		private const int InstallerCopyTimeout = 500;

		// Dependency seams. The single-argument constructor wires up the real
		// implementations; others can be injected via the full constructor.
		private readonly IInstallationUiFactory _uiFactory;
		private readonly IInstallerRunner _installerRunner;
		private readonly IEvsatixProcessController _processController;
		private readonly ISleeper _sleeper;

		public Installer(
			string installerArgs,
			IInstallationUiFactory uiFactory,
			IInstallerRunner installerRunner,
			IEvsatixProcessController processController,
			ISleeper sleeper)
		{
			_installerArgs = installerArgs;
			_uiFactory = uiFactory;
			_installerRunner = installerRunner;
			_processController = processController;
			_sleeper = sleeper;
			_installationLock = new object();
		}

		public Installer(string installerArgs)
			: this(
				installerArgs,
				new InstallationUiFactory(),
				new InstallerRunner(),
				new EvsatixProcessController(),
				new Sleeper())
		{
		}

		public bool RunFromPath(string path)
		{
			// A fresh GUID-based name per request keeps each request's copy apart from files left
			// by earlier ones.
			var temporaryInstallerPath = Path.Combine(ProgramPaths.TempEvsaTixPath, $"{Guid.NewGuid()} installer.exe");
			Log.Info($"Installer file will be copied to {temporaryInstallerPath}");

			lock (_installationLock)
			{
				if (_installationInProgress)
				{
					Log.Warn("An installation is already in progress");
					return false;
				}

				_installationInProgress = true;
				// Copy and verification run under the lock, so a concurrent caller sees the
				// in-progress flag; a request that throws clears it again.
				bool verified;
				try
				{
					// Exceptions here reset the flag and propagate to the caller. One example is
					// the UriFormatException that new Uri raises for a relative path.
					verified = RunAndVerifyInstaller(path, temporaryInstallerPath);
				}
				catch
				{
					_installationInProgress = false;
					throw;
				}

				if (!verified)
				{
					// An unverified or partial copy is removed here. On success the file is kept
					// for the background task.
					Filesystem.RemoveFileIfExists(temporaryInstallerPath);
					Log.Info("Auto-update failed.");
					_installationInProgress = false;
					return false;
				}
			}
			// The lock is released before the task runs, but the flag stays true until the task
			// finishes. StartInstallationAsync catches installation exceptions, so the flag is
			// also cleared and OnInstallationEnded raised after a failed install.
			Task.Run(async () =>
			{
				await StartInstallationAsync(temporaryInstallerPath).ConfigureAwait(false);
				_installationInProgress = false;
				OnInstallationEnded?.Invoke();
			});
			// True only means the installation was accepted and started, not that it succeeded.
			return true;
		}

		public void Dispose()
		{
			_installationInProgress = false;
		}

		private static bool RunAndVerifyInstaller(string path, string tempInstallerPath)
		{
			// Check path is reachable (not on network drive)
			var uri = new Uri(path);
			// Paths on network shares, which appear as UNC URIs, are rejected before any file
			// access.
			if (uri.IsUnc)
			{
				Log.Warn($"Installer in path {path} is on a network drive");
				return false;
			}

			// Check file exists 
			if (!File.Exists(path))
			{
				Log.Warn($"Could not locate installer in path '{path}'.");
				return false;
			}

			var copied = false;

			// Copy installer to temp location
			for (var i = 0; i < InstallerCopyMaxRetries; ++i)
			{
				// Each outer try runs RobustCopy's own retry loop, so up to 3 × 3 = 9 copy
				// attempts are made, with a 500 ms pause after failures in both loops.
				copied = RobustCopy(path, tempInstallerPath);
				if (copied)
				{
					break;
				}
				Thread.Sleep(InstallerCopyTimeout);
			}

			if (!copied)
			{
				Log.Warn("Failed to copy and set permissions of installer file.");
				return false;
			}


			// Set restricted permissions for temp installer
			if (!RestrictedPermissions(tempInstallerPath))
			{
				return false;
			}

			// Check signature of temp installer
			if (!Verification.VerifyCert(tempInstallerPath))
			{
				Log.Warn("Certificate could not be verified");
				return false;
			}

			return true;
		}

		private static bool RobustCopy(string path, string tempInstallerPath, int copyRetries = InstallerCopyMaxRetries)
		{
			long fileSize;
			try
			{
				// The source size is read once and then used by CopyAndVerifySize to judge every
				// copy attempt.
				fileSize = new FileInfo(path).Length;
			}
			catch (Exception e)
			{
				Log.Warn($"Failed to get file info from '{path}' with reason '{e.Message}'.");
				return false;
			}

			// An oversize file fails every call in the same way, so the outer loop repeats this
			// rejection three times before giving up.
			if (fileSize > AllowedMaxFileSize)
			{
				Log.Warn($"Installer in path '{path}' is bigger than '{AllowedMaxFileSizeMb}' MB.");
				return false;
			}
			// Create installer directory
			try
			{
				// A failure to create the directory is only logged, and the copy attempts below
				// decide the result.
				Filesystem.CreateDirectory(Path.GetDirectoryName(tempInstallerPath) ?? "");

			}
			catch (Exception e)
			{
				Log.Warn($"Failed to create directory. Reason: '{e.Message}.'");
			}

			var copied = false;
			for (var i = 0; i < copyRetries; ++i)
			{
				// Any file left by a previous attempt is removed before copying again.
				Filesystem.RemoveFileIfExists(tempInstallerPath);
				copied = Filesystem.CopyAndVerifySize(path, tempInstallerPath, fileSize);
				if (copied)
				{
					break;
				}
				Thread.Sleep(InstallerCopyTimeout);
			}

			if (!copied)
			{
				Log.Warn("Failed to copy installer file.");
				return false;
			}

			return true;
		}
		private static bool RestrictedPermissions(string filePath)
		{
			try
			{
				var fileInfo = new FileInfo(filePath);
				// The ACL is protected from inheritance without keeping the inherited rules. Every
				// explicit and inherited rule read back is then removed, and FullControl is
				// granted to the account running this code.
				var fileSecurity = fileInfo.GetAccessControl();

				//Disable inherited permissions
				fileSecurity.SetAccessRuleProtection(true, false);

				// Clear inherited permissions
				foreach (FileSystemAccessRule rule in fileSecurity.GetAccessRules(true, true, typeof(NTAccount)))
				{
					fileSecurity.RemoveAccessRule(rule);
				}

				using var windowsIdentity = WindowsIdentity.GetCurrent();

				// Add full control permission for current user
				fileSecurity.AddAccessRule(new FileSystemAccessRule(
					windowsIdentity.Name,
					FileSystemRights.FullControl,
					AccessControlType.Allow));

				// Apply the changes
				fileInfo.SetAccessControl(fileSecurity);
				return true;
			}
			catch (Exception ex)
			{
				// Any failure reading or writing the ACL fails verification, and RunFromPath then
				// removes the temp file.
				Log.Warn($"Permission failure '{ex.Message}'.");
				return false;
			}
		}
		private async Task StartInstallationAsync(string path)
		{
			Log.Info("Running verified installer");
			try
			{
				await InstallClientAsync(path).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				// Catching here lets the background task in RunFromPath reach its flag reset and
				// event raise.
				Log.Warn($"Failure during installation {ex.Message} and reason {ex.StackTrace}");
			}
		}

		private readonly string _installerArgs;

		private async Task InstallClientAsync(string installerPath)
		{
			// The UI is disposed when this method returns by any path. That sends exit to the UI
			// and terminates the process if needed.
			using var updaterUi = _uiFactory.Create();

			// The running client is closed before the UI starts and before any installer run.
			_processController.CloseEvsatix();

			// Updater will make sure there is only one instance running
			Log.Debug("Starting installer UI");
			var started = updaterUi.Start();
			// Without a started UI, no installer run is attempted.
			if (!started)
			{
				Log.Warn("Could not start updater UI");
				return;
			}

			const int maxAttempts = 15;
			for (int attempt = 1; attempt <= maxAttempts; attempt++)
			{
				Log.Info("Show installation");
				updaterUi.Show();

				// Success needs both a completed run and an accepted exit code. exitCode is logged
				// below even when RunInstaller reported failure.
				if (_installerRunner.RunInstaller(installerPath, _installerArgs, out var exitCode)
					&& _installerRunner.VerifyExitCode(exitCode))
				{
					Log.Info("Client successfully installed.");
					return;
				}

				Log.Warn($"Installer failed with exit code {exitCode}");

				// The 15th failure ends without asking the user, so the retry prompt appears at
				// most 14 times.
				if (attempt == maxAttempts)
				{
					Log.Warn($"Maximum installation attempts ({maxAttempts}) reached. Installation did not complete successfully.");
					return;
				}

				bool wantRetry = await updaterUi.ShowRetryAndGetInputAsync().ConfigureAwait(false);
				if (!wantRetry)
				{
					Log.Info("User pressed cancel");
					return;
				}

				Log.Info("Retry installation");
				updaterUi.ShowProgress();

				// Back off before retrying.
				var backoffDelay = Time.ComputeBackoff(attempt);
				// The delay comes from Time.ComputeBackoff for the current attempt number. It is
				// slept on this background thread through the injected sleeper.
				_sleeper.Sleep(backoffDelay);
			}
		}
	}
}
