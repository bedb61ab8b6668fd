/*
 * Headless service update logic: CanTriggerUpdate claims _installReady so only one update runs at
 * a time. Either completion hook releases it. The claim is a plain check-then-set, not an atomic
 * exchange.
 */
namespace Stratus.WindowsClient.Updater
{
    public class WindowsHeadlessVersionUpdateLogic : WindowsServiceVersionUpdateLogic
    {
        protected override string InstallerArgs => "/S /E /X";

        private bool _installReady = true;

        protected override bool CanTriggerUpdate()
        {
            if (_installReady == false)
                return false;

            _installReady = false;
            return true;
        }

        protected override void OnUpdateError()
        {
            _installReady = true;
        }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _installReady = true;
        }
    }
}
