/*
 * Lets updates trigger until one finishes successfully; after that, CanTriggerUpdate refuses for
 * the life of this object. Errors leave triggering allowed.
 */
namespace Stratus.WindowsClient.Updater
{
    public class WindowsPlapVersionUpdateLogic : WindowsServiceVersionUpdateLogic
    {
        protected override string InstallerArgs => "/S /L /X";

        private bool _waitingForReboot;

        protected override bool CanTriggerUpdate()
        {
            return _waitingForReboot == false;
        }

        protected override void OnUpdateError()
        {
        }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _waitingForReboot = true;
        }
    }
}
