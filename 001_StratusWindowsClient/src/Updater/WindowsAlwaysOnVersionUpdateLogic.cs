/*
 * Service-side update logic that accepts installs from two sources: auto-updates through the base
 * download flow, and install requests arriving over a named pipe through RunFromPath. Both sources
 * share one _installReady flag. Only one install can be in progress at a time, and a running user
 * client process blocks auto-updates.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Shared.Debug;
using Stratus.WindowsClient.Updater.Service;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsAlwaysOnVersionUpdateLogic : WindowsServiceVersionUpdateLogic, IInstaller
    {
        protected override string InstallerArgs => "/S /O /X";

        /// <summary>
        /// This suffix is appended only for pipe-driven installs, so auto-updates run with
        /// InstallerArgs alone.
        /// </summary>
        private const string InstallerAutoStartArg = " /A";
        private bool _installReady = true;
        private Service.Installer? _installer;

        private readonly UpdaterPipeServer _updaterPipeServer;

        public WindowsAlwaysOnVersionUpdateLogic()
        {
            // The pipe server starts in the constructor and receives this object as the IInstaller
            // that pipe requests are run through.
            _updaterPipeServer = new UpdaterPipeServer(this, "evsatix.updater.service", "UpdaterPipeServer");
            _updaterPipeServer.Start();
        }

        public bool RunFromPath(string filePath)
        {
            // The same _installReady flag gates both pipe-driven installs and auto-updates, so
            // only one install can start at a time. The check and the set are one atomic exchange.
            // A refused or failed pipe request sets the flag back; an accepted one keeps it until
            // its installation ends.
            if (Interlocked.Exchange(ref _installReady, false) == false)
            {
                return false;
            }

            var accepted = false;
            try
            {
                _installer = new Service.Installer(InstallerArgs + InstallerAutoStartArg);
                // Releases the shared flag when the installer reports its end, so the next pipe or
                // auto-update request can proceed.
                _installer.OnInstallationEnded += () => _installReady = true;
                accepted = _installer.RunFromPath(filePath);
                return accepted;
            }
            finally
            {
                if (!accepted)
                {
                    _installReady = true;
                }
            }
        }

        protected override bool CanTriggerUpdate()
        {
            if (_installReady == false)
            {
                return false;
            }

            // Auto-update is deferred while any process with this exact name, ignoring case, is
            // running.
            if (Process.GetProcesses().Any(p => p.ProcessName
                    .Equals("Evsatix SDP", StringComparison.OrdinalIgnoreCase)))
            {
                Log.Info(
                    "User Client is running. Skipping auto-update until the next token renewal or manual trigger.");
                return false;
            }

            // The exchange returns the previous value. It yields true only if the flag was still
            // set when claimed, so a pipe install that claimed it after the check above makes this
            // return false.
            return Interlocked.Exchange(ref _installReady, false);
        }

        protected override void OnUpdateError()
        {
            _installReady = true;
        }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _installReady = true;
        }

        ~WindowsAlwaysOnVersionUpdateLogic()
        {
            _updaterPipeServer.Dispose();
            _installer?.Dispose();
        }
    }
}
