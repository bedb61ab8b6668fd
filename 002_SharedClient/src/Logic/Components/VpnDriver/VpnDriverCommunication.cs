using System;
using System.IO;
using System.Threading.Tasks;
using StreamJsonRpc;
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Representation of the communication channel to the driver from a client perspective.
    /// </summary>
    public class VpnDriverCommunication
    {
        /// <summary>
        /// Notification interface pausing or resuming
        /// </summary>
        public delegate void PauseOrResumeDelegate(bool pause);

        /// <summary>
        /// Notification interface idle status
        /// </summary>
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        /// <summary>
        /// Communication interface to communicate with the driver.
        /// </summary>
        private readonly VpnRpc _rpc;

        /// <summary>
        /// MUM mode enabled, see https://www.tapwindows.org/history.shtml#multiuser
        /// </summary>
        private readonly bool _isMultiClient;

        /// <summary>
        /// Notification for errors.
        /// </summary>
        public event ErrorDelegate? OnError;

        /// <summary>
        /// Notification for Site status changed for sites.
        /// </summary>
        public event SiteStatusChangedDelegate? OnSiteStatusChanged;

        /// <summary>
        /// Notification for communication status changed events.
        /// </summary>
        public event CommunicationStatusChangedDelegate? OnStatusChanged;

        /// <summary>
        /// Notification for the sendto generic message
        /// </summary>
        public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;

        /// <summary>
        /// Notification for the sendto error
        /// </summary>
        public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;

        /// <summary>
        /// Notification for suspend or resume
        /// </summary>
        public event PauseOrResumeDelegate? OnPauseOrResumeReceived;

        /// <summary>
        /// Notification for network idle timeout status updates
        /// </summary>
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

        /// <summary>
        /// Create the communication with the driver and enable the multi-user filter when available.
        /// </summary>
        /// <param name="vpnDriverCommunicationFactory">VPN driver communication</param>
        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            // The service gets this instance so incoming driver calls land on the public Handle*
            // methods below.
            var vpnDriverRpcService = new VpnDriverRpcService(this);
            _rpc = new VpnRpc(vpnDriverRpcService, vpnDriverCommunicationFactory);

            // Registered before any connect so a dropped pipe always reports Disconnected and
            // clears the multi-user mapping.
            _rpc.OnDisconnected += HandleDisconnect;

            // A zero result turns on multi-user mode; a missing library leaves it off silently,
            // any other result is logged and also leaves it off.
            SslWrapper.ShimMumResult shimMumResult = SslWrapper.shim_mum_enable();
            if (shimMumResult == SslWrapper.ShimMumResult.Success)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else
            {
                // NO_DLL means no multi-user install is present, which is not worth a warning.
                if (shimMumResult != SslWrapper.ShimMumResult.NO_DLL)
                {
                    Log.Warn($"Multi-user install found, but filter failed to load, error={shimMumResult}");
                }
            }
        }

        /// <summary>
        /// Called by the driver; only logs and forwards the flag to subscribers.
        /// </summary>
        public void HandlePauseResume(bool pause)
        {
            string pauseText = pause ? "Pause" : "Resume";
            Log.Info($"'{pauseText}' received from the driver.");

            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");

            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        /// <summary>
        /// Connect with the vpn driver via RPC.
        /// </summary>
        public void Connect()
        {
            // Status is raised only after the RPC connect returns, so a throwing connect never
            // reports Connected.
            _rpc.Connect();

            SetStatus(VpnDriverCommunicationStatus.Connected);

            // A failing hello is only logged, so Connect still succeeds and the next failing call
            // triggers the disconnect handling.
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        private void MumAddMapping(string ip)
        {
            if (_isMultiClient)
            {
                // A site without an allocated IPv4 address gets no mapping.
                if (ip != null)
                {
                    Log.Info($"Adding multi-user mapping for {ip}");
                    SslWrapper.shim_mum_add_mapping(ip);
                }
            }
        }

        /// <summary>
        /// Close communication including pipe connection.
        /// </summary>
        public void Close()
        {
            // Subscribers see Disconnected before the pipe is closed; the mapping removal runs
            // again here, which is harmless since it only acts in multi-user mode.
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        ////////////////////////////////////////////////////////////////////////////////
        // send notifications and request

        ////////////////////////////////////////////////////////////////////////////////
        // Outgoing RPC notifications and requests

        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            // The mapping is added only after the driver accepted the deploy; a throwing request
            // skips it. Only the first site's IPv4 address is mapped, and an empty Sites list
            // throws here.
            SendRequest("deploy", siteConfig);
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            // Sent as a notification, so the driver's outcome is not awaited before the mapping is
            // removed.
            SendNotification("undeploy", null);
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            // A remote error makes SendRequest<int> return 0 after raising OnError, so only an
            // explicit nonzero result from the driver fails here.
            int result = SendRequest<int>("setloglevel", logLevel.ToString());

            if (result != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                // Bounded to 1000 ms, and every failure is swallowed because this is diagnostic
                // only. A transport failure still closes the connection through SendRequest.
                SendRequest("log-extra-info", null, 1000);
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        // Incoming RPC notifications and requests

        #region Incoming notifications

        ////////////////////////////////////////////////////////////////////////////////
        // process local

        private void HandleDisconnect()
        {
            // Raised on every call, even when already disconnected, so subscribers can see
            // repeated Disconnected events.
            SetStatus(VpnDriverCommunicationStatus.Disconnected);

            MumRemoveMapping();
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        /// <summary>
        /// Send the notification.
        /// When it fails it triggers the <see cref="HandleDisconnect"/>
        /// </summary>
        /// <param name="method">methodname</param>
        /// <param name="parameter">param value</param>
        /// <exception cref="IOException"></exception>
        private void SendNotification(string method, object? parameter)
        {
            try
            {
                // Transport failures are turned into IOException so callers handle one type; the
                // connection is marked disconnected first.
                _rpc.Notification(method, parameter);
            }
            catch (Exception e) when
            (
                e is IOException
                || e is TaskCanceledException
                || e is AggregateException
            )
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Send the request.
        /// </summary>
        /// <param name="method">methodname</param>
        /// <param name="parameters">param value, must be an array as outgoing typed items are coded as arrays</param>
        /// <param name="timeoutMilliseconds"></param>
        /// <exception cref="IOException"></exception>
        private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException e)
                when (e.InnerException is RemoteInvocationException e1)
            {
                HandleError((VpnErrorCode)e1.ErrorCode, e1.Message);
                throw new RpcException(new RpcError() { Code = e1.ErrorCode, Message = e1.Message });
            }
            catch (Exception e) when
            (
                e is IOException
                || e is TaskCanceledException
                || e is AggregateException
            )
            {
                // Unlike the other send paths the pipe is closed here as well, so the next Connect
                // starts from a fresh connection.
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Send the request and return the result from the driver.
        /// </summary>
        /// <param name="method">methodname</param>
        /// <param name="parameters">param value, must be an array as outgoing typed items are coded as arrays</param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        /// <exception cref="IOException"></exception>
        private T SendRequest<T>(string method, params object?[]? parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (RemoteInvocationException e)
            {
                // Remote errors are reported and swallowed, so callers receive default(T), 0 for
                // int, instead of an exception.
                HandleError((VpnErrorCode)e.ErrorCode, e.Message);
                return default!;
            }
            catch (Exception e) when
            (
                e is IOException
                || e is TaskCanceledException
                || e is AggregateException
            )
            {
                HandleDisconnect();
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Incoming request to write a message to the log file.
        /// </summary>
        /// <param name="logMessage"></param>
        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug($"Log:{logMessage}");
        }

        /// <summary>
        /// Incoming notification an error message received from the driver.
        /// </summary>
        /// <param name="vpnErrorCode"></param>
        /// <param name="message"></param>
        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        /// <summary>
        /// Incoming status update for one or more services.
        /// </summary>
        /// <param name="sites"></param>
        /// <param name="ip4"></param>
        /// <param name="ip6"></param>
        public void HandleOnStatusDelegate(System.Collections.Generic.Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
        {
            if (Log.IsDebugEnabled)
            {
                // Serializing every status is costly, so it is done only when debug logging is on.
                Log.Debug($"OnStatus: '{sites.ToJson()}'");
            }

            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        /// <summary>
        /// Control channel data from client to driver
        /// </summary>
        /// <param name="contract"></param>
        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{contract.ToJson()}'");
            }

            // The id is overwritten with a fixed value on every outgoing message, whatever the
            // caller set.
            contract.Id = "staticid";

            SendNotification("send-to", contract);
        }

        /// <summary>
        /// Control channel data from driver to client
        /// </summary>
        /// <param name="id"></param>
        /// <param name="siteId"></param>
        /// <param name="message"></param>
        public void HandleOnSendToMessage(string id, string siteId, object? message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{message.ToJson()}'");
            }
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        /// <summary>
        /// Control channel error from driver to client
        /// </summary>
        /// <param name="id"></param>
        /// <param name="siteId"></param>
        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        public void HandleHello()
        {
            try
            {
                SendNotification("hello", null);
            }
            catch (IOException e)
            {
                Log.Warn($"Unable to send notification '{e.Message}'");
            }
        }

        /// <summary>
        /// Notify if there are any updates to the sites
        /// </summary>
        /// <param name="sites"></param>
        /// <param name="ip4"></param>
        /// <param name="ip6"></param>
        private void NotifyOnSiteStatusesChanged(global::Shared.Client.Logic.Components.Sites.Types.Sites sites, string? ip4, string? ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        /// <summary>
        /// Notify if there are status changes
        /// </summary>
        /// <param name="status"></param>
        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }

        #endregion
    }
}
