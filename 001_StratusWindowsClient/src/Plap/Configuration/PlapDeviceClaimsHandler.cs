/*
 * Updates device claims for the EntraSso client type. When the settings report service mode, the
 * update runs directly. Otherwise it runs inside a PlapImpersonator scope as the signed-in user.
 * Each new impersonator that becomes available triggers the base class's notification that claims
 * need updating.
 */
using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;
using System.Threading.Tasks;
using Shared.Debug;

#pragma warning disable CA1031 // Do not catch general exception types
namespace Stratus.WindowsClient.Plap.Configuration
{
    public class PlapDeviceClaimsHandler : DeviceClaimsHandler
    {
        private readonly ISettingsManager _settingsManager;
        private readonly PlapImpersonator _plapImpersonator;

        public PlapDeviceClaimsHandler(Setup setup, AppConfiguration config, PlapImpersonator plapImpersonator) : base(setup, config, ClientType.EntraSso)
        {
            _plapImpersonator = plapImpersonator;
            _settingsManager = config.SettingsManager;
            // Every OnNewImpersonatorAvailable event calls NotifyOnDeviceClaimsNeedUpdate for the
            // lifetime of this handler.
            _plapImpersonator.OnNewImpersonatorAvailable += NotifyOnDeviceClaimsNeedUpdate;
        }

        public override async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims = null,
            List<DeviceScriptChecksumContract> deviceScriptChecksums = null, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction = null)
        {
            // IsService is read on each call, so the branch follows its current value.
            if (_settingsManager.IsService)
            {
                Log.Debug("RunDeviceClaimsUpdate as service");
                await UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction).ConfigureAwait(false);
                return;
            }

            Log.Debug("Impersonating user to RunDeviceClaimsUpdate");
            await ImpersonateAsync(async () => await UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction).ConfigureAwait(false))
                .ConfigureAwait(false);
        }

        protected override bool CanRunDeviceScripts()
        {
            // Device scripts run only in the non-service path, which is the impersonated one.
            return !_settingsManager.IsService;
        }

        private async Task ImpersonateAsync(ImpersonateScopeAsync scope)
        {
            try
            {
                // The inner lambda returns 1 only so the void scope fits a delegate that yields a
                // value; the value is discarded.
                await _plapImpersonator.ImpersonateAsync(async () => { await scope().ConfigureAwait(false); return 1; }).ConfigureAwait(false);
            }
            catch (InvalidOperationException e)
            {
                // happens when the user logs out and you try accessing the closed pipe
                Log.Error("Tried accessing closed pipe '" + e.Message + "'");
            }
        }
    }
}
#pragma warning restore CA1031 // Do not catch general exception types
