/*
 * Produces a fresh InstallationUi on every Create call, with nothing cached or shared between
 * calls.
 */
namespace Stratus.WindowsClient.Updater.Service
{
    public sealed class InstallationUiFactory : IInstallationUiFactory
    {
        public IInstallationUi Create()
        {
            return new InstallationUi();
        }
    }
}
