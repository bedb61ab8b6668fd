/*
 * Creates a new IInstallationUi each time its single method is called.
 */
namespace Stratus.WindowsClient.Updater.Service
{
	public interface IInstallationUiFactory
	{
		IInstallationUi Create();
	}
}
