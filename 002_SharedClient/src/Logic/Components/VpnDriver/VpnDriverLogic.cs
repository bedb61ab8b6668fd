/*
 * Runs the client side of the VPN driver connection from periodic Process calls. Process does work
 * only after the reconnect retry timer reports a timeout. It then runs ProcessInternal, which
 * connects when prerequisites are met, pushes the log level, and synchronizes the site config.
 * When prerequisites later lapse, it closes the driver instead. It also applies queued site
 * updates and reports disconnected gateways. Driver events are handled by the Handle methods,
 * which all return early while the session is suspended; site updates are handed to Process
 * through _updatedSites under a lock on the site status provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Client logic for the communication with the driver.
    /// </summary>
    public class VpnDriverLogic
    {
        /// <summary>
        /// Raised with the connected flag and the last stored IPv4 and IPv6 addresses, both on
        /// driver connection changes and on site status updates.
        /// </summary>
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string? ipV4, string? ipV6);

        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        /// <summary>
        /// Mirrors the last connection state the driver reported while not suspended, not
        /// _vpnDriver.Connected. Site updates are dropped while it is false.
        /// </summary>
        private bool _connected;
        private string? _ipV4;
        private string? _ipV6;
        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;
        /// <summary>
        /// Set after each Connect and on every global log level change. It is cleared only after
        /// SetLogLevel returns without throwing, so a failed attempt is repeated on the next pass.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// Becomes true once prerequisites are fulfilled, so a later lapse closes the driver once
        /// rather than on every pass.
        /// </summary>
        private bool _canUnDeploy;

        /// <summary>
        /// Sites updated by driver. Handled in process()
        /// </summary>
        private Sites.Types.Sites? _updatedSites;

        public event VpnDriverSettingsChangedDelegate? OnVpnStatusUpdated;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

        public LogicStatus Status { get; private set; }

        public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer, ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;

            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;

            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            // Process does nothing until HasTimedOut returns true; each run restarts the timer as
            // Normal and sets it back to Inactive after a successful pass.
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;

            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;

            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;

            // The log event is static, so Dispose must remove this handler as well.
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        /// <summary>
        /// Handlers are removed before Close, so events raised while closing no longer reach this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;

            Log.Info(_debugName.CreateCallerLog($"Closing connection."));
            _vpnDriver.Close();
        }

        public void Process(Time currentTime)
        {
            // Reset to Working on every call; it becomes Idle only after a successful pass while
            // the driver is not OutOfSync.
            Status = LogicStatus.Working;

            // No timeout
            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime)) return;

            try
            {
                // The timer is restarted as Normal before the work. If ProcessInternal throws a
                // caught exception, the timer stays Normal and the next timeout retries.
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle; // Wait inactive
                    }
                }
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
            }
            catch (RpcException e)
            {
                // This is a rare case where the driver couldn't handle the error required. This shouldn't happen.
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
            }
            catch (OperationFailedException e)
            {
                // This means the driver failed the operation.
                // Connect will be retried
                Log.Warn(_debugName.CreateCallerLog($"Driver operation failed. Reason '{e.Message}'."));
            }
            catch (FormatException e)
            {
                // Format and NotImplemented errors are rethrown as an API version mismatch and
                // leave Process. IO, RPC and operation failures are only logged and retried.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (NotImplementedException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        /// <summary>
        /// Keeps process() clean.
        /// This method will throw an exception if the communication to the driver failed somehow.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="IOException"></exception>
        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                // Lock because of activity by driver before connected.
                if (!_siteStatusProvider.ArePrerequisitesFulfilled()) return true;

                Log.Info(_debugName.CreateCallerLog($"Connecting."));
                _vpnDriver.Connect();
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            // check for driver synchronization
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                // Example: a pass with prerequisites met sets the flag. The first later pass
                // without them closes the driver and clears the flag, and further passes do
                // nothing until prerequisites return.
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog($"Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;
                // Connected is checked again because the not-connected branch above is skipped
                // when the driver reports itself connected.
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // apply client UI updates only on the idle loop
            lock (_siteStatusProvider)
            {
                // Only the latest driver update is applied. Replacing Sites and clearing the queue
                // under the same lock as the handlers keeps a concurrent update from being lost or
                // applied twice.
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog($"Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            // The driver is told about disconnected gateways only when the provider returns at
            // least one.
            List<DisconnectedGateway> disconnectedGateways = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedGateways.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedGateways);
            }

            return true;
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug($"Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

            // A rejected client certificate requests VPN certificate renewal, unless a CA
            // certificate update is already forced, which is left in place.
            if (code.IsBadClientCertificate() && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                // force re-authenticate on the next process() call
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug($"Ignoring idle timeout update because this session is suspended");
                return;
            }

            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        /// <summary>
        /// Sites are updated while on disconnect phase, so we need to check it here.
        /// </summary>
        /// <param name="sites"></param>
        /// <param name="ip4"></param>
        /// <param name="ip6"></param>
        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug($"Ignoring site update because this session is suspended");
                return;
            }

            // ignore updates while the driver is not connected.
            if (!_connected)
            {
                Log.Debug($"Ignoring site update because driver disconnect is ongoing");
                return;
            }

            string statuses = string.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));

            lock (_siteStatusProvider)
            {
                // A newer update replaces one that ProcessInternal has not applied yet, so only
                // the most recent state reaches the provider.
                if (_updatedSites != null)
                {
                    Log.Debug($"Got new sites updated. Ignoring queued.");
                }

                _updatedSites = sites;
            }

            // The addresses are reported at once, while the site statuses wait for the next
            // ProcessInternal pass.
            _ipV4 = ip4;
            _ipV6 = ip6;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig? siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug($"Ignoring site config update because this session is suspended");
                return;
            }

            // Any config update marks this logic as Working again, although the next Process call
            // recomputes Status.
            Status = LogicStatus.Working; // Remain not inactive
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug($"Ignoring driver connection update because this session is suspended");
                return;
            }

            if (!connected)
            {
                // On disconnect, any queued update is dropped in the same locked step that marks
                // all sites disconnected, so a stale update cannot be applied afterwards.
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            // Only flags the change; SetLogLevel is called on the next ProcessInternal pass, which
            // runs only after the retry timer times out.
            _trySetLogLevel = true;
        }
    }
}
