using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Installer;

namespace Stratus.WindowsClient.Updater.Service
{
	/// <summary>
	/// Adapter around the <c>InstallerUtils</c> static helper, used by the
	/// <see cref="Installer"/> orchestrator.
	/// </summary>
	public class InstallerRunner : IInstallerRunner
	{
		/// <summary>
		/// Returns whether the installer ran; exitCode is then judged separately by VerifyExitCode.
		/// </summary>
		public bool RunInstaller(string installerPath, string arguments, out int exitCode)
		{
			return InstallerUtils.RunInstaller(installerPath, arguments, out exitCode);
		}

		/// <summary>
		/// Decides which exit codes count as a successful install.
		/// </summary>
		public bool VerifyExitCode(int exitCode)
		{
			return InstallerUtils.VerifyExitCode(exitCode);
		}
	}
}
