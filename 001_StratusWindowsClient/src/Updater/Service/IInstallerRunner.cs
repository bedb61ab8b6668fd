/*
 * Runs an installer with arguments, reports its exit code and judges that code.
 */
namespace Stratus.WindowsClient.Updater.Service
{
	public interface IInstallerRunner
	{
		bool RunInstaller(string installerPath, string arguments, out int exitCode);

		bool VerifyExitCode(int exitCode);
	}
}
