/*
 * Runs a native SDP proxy behind the IVpnDevice interface. It does not write raw packets; it
 * connects each deployed site's tunnel and registers it with the native proxy as a gateway,
 * together with routes, DNS settings and a PAC script. The constructor builds the native proxy
 * from the current OS proxy settings and starts a background thread that runs the native loop
 * until Stop. Deploy and Restart go through Redeploy, which starts one connect thread per site via
 * ReconnectSite and ConnectSite. Connected sites are stored in _vpnProxySites, and their status
 * changes reach listeners through SetSiteStatus. Native callbacks return through static delegates
 * whose GCHandle parameters resolve to the site or the device, and Logout removes the gateways and
 * restores or enforces the OS proxy settings.
 */
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Extensions;
using Shared.Vpn;
using Shared.Utility.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Current deployment. Null means nothing is deployed or Logout ran. SetSiteStatus,
        /// ConnectSite and Redeploy check it to ignore updates or abort work.
        /// </summary>
        VpnDeployment _vpnDeployment;
        /// <summary>
        /// True while Deploy or Restart is rebuilding. VpnProxySiteClose reads it so that tunnels
        /// closed by a redeploy are not reconnected. Restart uses it to drop a request that
        /// overlaps one already running.
        /// </summary>
        bool _redeploying = false;
        /// <summary>
        /// Native handle from sdp_proxy_new. Stop sets it to zero, and the route helpers skip their
        /// native call once it is zero.
        /// </summary>
        nint _proxyPtr;
        /// <summary>
        /// Thread that blocks in SdpProxyLoop. Stop joins it before freeing the native handle.
        /// </summary>
        Thread _sdpProxyThread;

        /// <summary>
        /// Static, so the static ProxyPacUpdated callback uses the config source of the most
        /// recently constructed device.
        /// </summary>
        static IProxyAutoConfig _proxyAutoConfig;

        /// <summary>
        /// Last deployment info
        /// </summary>
        string _jsonDeployment;
        /// <summary>
        /// Credentials stored with _ca by Deploy and read by each ConnectSite thread when it
        /// starts. Deploy compares them so that changed credentials force a redeploy even when the
        /// deployment itself is unchanged.
        /// </summary>
        private string _p12;
        private string? _ca;
        /// <summary>
        /// Set by Redeploy to the first non-null Ip4 among the deployment's sites. When it is null,
        /// DNS servers and the fallback DNS server are not configured.
        /// </summary>
        private string? _ip4;
        private string? _ip6;

        /// <summary>
        /// The following fields are required to not be garbage collected of the respective native
        /// callback delegates can be called by the native code.
        /// </summary>
        static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new SdpProxyWrapper.VpnCtrlCallback(VpnProxySiteHandlerControlPacket);
        static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new SdpProxyWrapper.VpnCloseCallback(VpnProxySiteClose);
        static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new SdpProxyWrapper.ProxyLogCallback(ProxyLog);
        static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new SdpProxyWrapper.ProxyErrorCallback(ProxyError);
        static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new SdpProxyWrapper.ProxyPacCallback(ProxyPacUpdated);
        /// <summary>
        /// OS proxy settings captured at construction, after any leftover local PAC URL was
        /// cleared. Logout restores them when no persistent policy PAC URL applies.
        /// </summary>
        static OsProxyConfig _currentOsProxyConfig = null;
        /// <summary>
        /// Last non-empty PAC URL reported by the native proxy. Redeploy replays it once PAC
        /// updates are enabled again.
        /// </summary>
        static string _currentPacUrl = String.Empty;

        /// <summary>
        /// Set to true by the loop thread before it enters sdp_proxy_run, and set back to false
        /// after a zero return. Stop does nothing while it is false.
        /// </summary>
        bool _proxyRunning = false;

        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
        /// <summary>
        /// Per-site statuses keyed by site name. The lock on this object guards their updates and
        /// the OnSiteStatusChanged calls made with them.
        /// </summary>
        readonly Sites _sites = new();
        /// <summary>
        /// Sites that connected and were registered with the native proxy, keyed by site name. Each
        /// entry carries the ProxySiteId returned by sdp_proxy_add_gateway.
        /// </summary>
        readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();

        const string _debugName = "VPN Proxy Device";

        /// <summary>
        /// Guards only the _redeploying flag, not the deployment fields.
        /// </summary>
        readonly object _redeployLock = new();

        /// <summary>
        /// DNS server added only when search domains exist but no default server was configured.
        /// </summary>
        private const string _dnsPolicyFallbackServer = "169.254.254.169";
        /// <summary>
        /// PAC script of the OS settings taken at construction. It is handed once to the native
        /// proxy as its current script.
        /// </summary>
        private readonly string _currentPacScript = String.Empty;
        /// <summary>
        /// Set to true while Redeploy waits for sites and configures DNS. During that time, PAC
        /// URLs reported by the proxy are remembered but not written to the OS.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;
        /// <summary>
        /// Last policy-enforced PAC script pushed to the proxy. It is compared so that unchanged
        /// content is not pushed again.
        /// </summary>
        private string _enforcePacScript = String.Empty;
        /// <summary>
        /// Cleared by Logout(true) to stop connect loops, their sleeps and any new ReconnectSite.
        /// Redeploy sets it to true again.
        /// </summary>
        private volatile bool _keepConnecting = true;
        /// <summary>
        /// Number of sites whose connect loop gave up after repeated certificate errors. It is
        /// incremented with Interlocked from the connect threads, and Redeploy stops waiting when
        /// it reaches the site count.
        /// </summary>
        private int _sitesGivenUp;
        /// <summary>
        /// Bumped by every Redeploy. Each ConnectSite loop captures the value at start and exits
        /// once it differs.
        /// </summary>
        private volatile int _redeployCount;
        private GCHandle _self;

        /// <summary>
        /// Every native setter runs on the fresh handle before the loop thread starts. The listen
        /// host is used for both the proxy listener and the PAC listener, and each port range is
        /// given as a start port and the maxListenPorts count.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {

            // The GCHandle for this device is passed to native code as the error callback
            // parameter. It keeps the instance reachable from native code until Stop frees it.
            _self = GCHandle.Alloc(this);
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The native side gets the current Log.Level, and its messages come back through
            // ProxyLog.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Shared.Debug.Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(_self));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") && _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);
            // A static HTTP proxy becomes the upstream default only when it is enabled and is the
            // sole proxy configured. It is passed as "server:port".
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" +
                    _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" +
                    _currentOsProxyConfig.HttpProxy.Port);
            }

            if (!String.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // ProxyOverride is split on ';' and the "<local>" entry is skipped. For example,
                // "*.corp;<local>;10.*" registers "*.corp" and "10.*" as no-proxy patterns.
                var noProxyDomains = _currentOsProxyConfig.ProxyOverride.Split(';');
                foreach (var noProxyDomain in noProxyDomains)
                {
                    if (noProxyDomain == "<local>") continue;
                    Log.Info("Not using any proxy for hostnames or IPs matching: " + noProxyDomain);
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, noProxyDomain);
                }
            }
            Log.Info("Running Evsatix Sdp Proxy");
            // The thread is a background thread, so it does not keep the process alive.
            // SdpProxyLoop sets _proxyRunning once it starts.
            _sdpProxyThread = new Thread(SdpProxyLoop)
            {
                IsBackground = true
            };
            _sdpProxyThread.Start();
        }

        ~ProxyVpnDevice()
        {
            Stop();
        }

        /// <summary>
        /// Stops and frees the native proxy; the loop thread keeps the device reachable, so the
        /// finalizer alone never gets to run.
        /// </summary>
        public void Stop()
        {
            // The order matters: stop the loop, join the thread, then free the handle, so the loop
            // thread never runs on a freed handle. A second call finds _proxyPtr at zero and does
            // nothing.
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                _proxyPtr = IntPtr.Zero;
                _self.Free();
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string? Ip6 => _ip6;

        public string? Ip4 => _ip4;

        public bool IsRedeploying => _redeploying;

        /// <summary>
        /// Intentionally empty. Sites are connected by Deploy and Redeploy, not here.
        /// </summary>
        public void Connect()
        {

        }

        /// <summary>
        /// Native control-packet callback. param is the GCHandle of the VpnProxySite allocated in
        /// ConnectSite. The len bytes at buf are copied into a managed array before the site
        /// handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
        {
            var hSite = GCHandle.FromIntPtr(param);
            var proxySite = (VpnProxySite)hSite.Target;
            Log.Debug($"Vpn Control Packet Received on site: '{proxySite.Name}' ControlPacketLen: {len}");

            byte[] receiveBuffer = new byte[len];
            Marshal.Copy(buf, receiveBuffer, 0, len);
            proxySite.HandleControlPacket(receiveBuffer, len, true);
        }

        /// <summary>
        /// Native close callback. param is the device GCHandle allocated in ConnectSite, and the
        /// closed site is found by its native id. No reconnect happens during a redeploy or when
        /// the site is no longer registered, for example after Logout cleared the map. Otherwise
        /// the site is marked Down and ReconnectSite replaces its gateway.
        /// </summary>
        protected static void VpnProxySiteClose(long id, nint param)
        {
            if (param != IntPtr.Zero)
            {
                var hDevice = GCHandle.FromIntPtr(param);
                var device = (ProxyVpnDevice)hDevice.Target;
                var proxySite = device.GetProxySiteByVpnId(id);
                if (!device.IsRedeploying && proxySite != null)
                {
                    Log.Info("Vpn Site '" + proxySite.Name + "' closed. Reconnecting.");
                    device.SetSiteStatus(proxySite.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    device.ReconnectSite(proxySite);
                }
            }
        }

        /// <summary>
        /// Only logs the message. The device handle passed as param is not read here.
        /// </summary>
        protected static void ProxyError(string message, nint param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        /// <summary>
        /// Maps the native integer level onto LogLevel, and a null message becomes an empty string.
        /// A level outside the enum is logged as Warn with the raw message.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                    break;
            }
        }

        /// <summary>
        /// Empty URLs are ignored. A non-empty URL is always remembered in _currentPacUrl, but it
        /// is written to the per-user OS proxy settings only while updates are not disabled by
        /// Redeploy.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!String.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    OsProxyConfig osProxyConfig = new OsProxyConfig()
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
            }
        }

        /// <summary>
        /// _vpnProxySites is keyed by name, so lookup by native id is a linear scan. Returns null
        /// when no registered site has that id.
        /// </summary>
        public VpnProxySite? GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var item in _vpnProxySites)
                {
                    if (item.Value.ProxySiteId == id) return item.Value;
                }
            }
            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            // This doesn't work for proxy, this function never is called since the proxy doesn't support raw packet write
            // Do nothing
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Ignored when nothing is deployed. ConvertToSiteStatus can return several entries, and
        /// they are merged into _sites.Statuses. The event is raised while the lock is held and
        /// carries the whole set plus the device addresses.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null)
        {
            if (_vpnDeployment == null) return;
            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                var statuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode);
                foreach (var siteStatus in statuses)
                {
                    _sites.Statuses[siteStatus.Key] = siteStatus.Value;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Deploy a VPN deployment
        /// </summary>
        /// <param name="deploymentJson"></param>
        public void Deploy(string deploymentJson, string? p12, string? ca)
        {
            // Any null argument rejects the deployment without changing the current state.
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }
            // An identical JSON string and identical credentials skip the redeploy entirely. The
            // Equals check below also skips JSON that differs only in text but deserializes to an
            // equal deployment, unless the credentials changed.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return; // do not need to redeploy
            }
            var newDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            if (newDeployment.Equals(_vpnDeployment) && p12 == _p12 && ca == _ca)
            {
                return;
            }
            // _redeploying stays true for the whole rebuild, so native close callbacks do not
            // start reconnects. The finally block clears it even if Redeploy throws.
            lock (_redeployLock)
            {
                _redeploying = true;
            }
            try
            {
                // These fields must be stored before Redeploy, because the connect threads it
                // starts read _p12, _ca and _vpnDeployment.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = newDeployment;
                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        /// <summary>
        /// The masking affects only the logged copy. For example, "claimsToken":"abc" is logged as
        /// "claimsToken":"*", while the message sent is serialized again from contract.Message.
        /// </summary>
        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // Hide claims tokens from logs
            var messageSanitized = Regex.Replace(Serializer.ToJson(contract), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
            bool sendError = false;

            // A site not registered (still connecting, or logged out) cannot be sent to.
            VpnProxySite? proxySite;
            lock (_vpnProxySites)
            {
                _vpnProxySites.TryGetValue(contract.SiteId, out proxySite);
            }
            {
                Log.Debug($"SendToServer / {contract.SiteId} : {messageSanitized}");
                // Sending fails when the site is not registered or its SendTo returns false.
                // Either case raises OnControlChannelErrorReceived with the site id.
                sendError = proxySite == null || !proxySite.SendTo(Serializer.ToJson(contract.Message));
            }
            if (sendError)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// The reply text is parsed into a JsonNode and passed to listeners together with the site
        /// name.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            var obj = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, obj);
        }

        /// <summary>
        /// Restart current connection using last parameters.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            lock (_redeployLock)
            {
                // A restart requested while a deploy or restart is running is dropped, not queued.
                if (_redeploying) return;
                _redeploying = true;
            }
            // Restart through a thread, in order to avoid SdpProxy's dead-locks
            var t = new Thread(() =>
            {
                try
                {
                    // With false, Logout keeps the deployment and credentials. Redeploy(false)
                    // then reuses them, keeps the existing site statuses, and itself resets and
                    // closes the sites still registered.
                    Logout(false);
                    // Wait until sites are logged out
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            t.Start();
        }

        /// <summary>
        /// Revert the configured OS proxy settings or PAC URL.
        /// </summary>
        /// <param name="undeploy">true - stop all sites and release last deployment data, false - just stop all sites</param>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            // Undeploy happens only with true and an existing deployment. The fields are cleared
            // before any gateway is removed, so connect loops, SleepWithCancellation and
            // close-triggered ReconnectSite calls stop instead of reconnecting.
            if (undeploy && _vpnDeployment != null)
            {
                // Local copy, because _vpnDeployment is set to null next but its sites and PAC
                // policy are still needed below.
                var deployment = _vpnDeployment;
                _keepConnecting = false;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                lock (deployment?.Sites)
                {
                    Log.Debug("Sites Logout");
                    foreach (VpnSite site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var proxySite = _vpnProxySites[site.Name];
                            if (proxySite != null)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");

                                // The gateway is deleted first, then a 500 ms wait per site, and
                                // only then is the tunnel closed.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                Thread.Sleep(500); // Give time for sdp proxy loop thread to properly stop before closing tunnel.
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                }
                // Set all down
                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    _vpnProxySites.Clear();
                }
                // We need to re-apply PAC url if there was one
                if (deployment.ProxyAutoConfigUrlPersist && !String.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + deployment.ProxyAutoConfigUrl + "'");
                    OsProxyConfig osProxyConfig = new OsProxyConfig()
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = deployment.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Resets host, IP, NAT mode and error code of every known site to disconnected, then
        /// raises a single status event.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var site in _sites.Statuses)
                {
                    site.Value.Host = null;
                    site.Value.Ip = null;
                    site.Value.NatMode = null;
                    site.Value.Status = SiteConfigToDeploy.StatusDisconnected;
                    site.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Resets the native proxy, then starts one connect thread per site. It waits until at
        /// least one site registers, configures DNS, and finally applies the PAC URL and any policy
        /// PAC script. With newSites true, the status map is rebuilt with one fresh entry per
        /// deployed site.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }
            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
            {
                string? prevIp4 = null;
                string? prevIp6 = null;
                _keepConnecting = true;
                _sitesGivenUp = 0;
                // Connect loops of an earlier run see the new count and stop.
                _redeployCount++;
                // The native proxy is reset and the tunnels of the sites it drops are closed before
                // any earlier gateways are replaced. This is done only when sites from a previous
                // run are still registered.
                if (_vpnProxySites.Count > 0)
                {
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    foreach (var oldSite in _vpnProxySites.Values)
                    {
                        oldSite.CloseTunnel(false);
                    }
                    _vpnProxySites.Clear();
                }
                foreach (var site in _vpnDeployment.Sites)
                {
                    if (prevIp4 == null)
                    {
                        prevIp4 = site.Ip4;
                    }
                    if (prevIp6 == null)
                    {
                        prevIp6 = site.Ip6;
                    }
                    Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
                    // Each site is connected on its own background thread. ReconnectSite pauses 50
                    // ms after starting each one.
                    var proxySite = new VpnProxySite(site, this);

                    ReconnectSite(proxySite);
                    _ip4 = prevIp4;
                    _ip6 = prevIp6;
                }
                Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

                // Wait until sites are up and routes registered
                _proxyPacUpdateDisabled = true;
                // This waits until at least one site has registered in the proxy, not until all
                // have, or until no site is left connecting (all gave up, or logout stopped them).
                // It polls every 500 ms.
                bool waiting;
                int siteCount = _vpnDeployment?.Sites.Count ?? 0;
                do
                {
                    lock (_vpnProxySites)
                    {
                        waiting = _vpnProxySites.Count == 0 && _keepConnecting && _sitesGivenUp < siteCount;
                    }
                    Thread.Sleep(500);
                } while (waiting);
                // Also catches a Logout that ran during the wait and cleared the deployment.
                if (_vpnProxySites.Count == 0 || _vpnDeployment == null)
                {
                    Log.Warn("No site connected");
                    _proxyPacUpdateDisabled = false;
                    return;
                }

                // Setup Site's Ips, but do not generate PAC URL yet:

                // Setup DNS
                bool dnsPolicyFound = false;
                bool dnsDomainFound = false;
                List<string> dnsServers = new();
                List<string> dnsDomains = new();

                // IPv6 not supported by PAC DNS server has ipv6 entry
                foreach (string dnsServer in _vpnDeployment.DnsServers ?? new List<string>())
                {
                    // We can have at most 1 dns rewriter. Therefore at most 1 ipv4 and 1 ipv6 DNS.
                    // Configure IPv6 but do not configure IPv6 proxies
                    if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                        dnsServers.Add(dnsServer);
                        Log.Info("Default DNS Server: " + dnsServer);
                    }
                    // IPv6 Still lack of any CLI proxy that can use it
                }

                foreach (string searchDomain in _vpnDeployment.SearchDomains ?? new List<string>())
                {
                    string? upstreamDnsServer = "";
                    string? rawSearchDomain = searchDomain;

                    // We can have at most 1 dns rewriter. Therefore at most 1 ipv4 and 1 ipv6 DNS.
                    if (searchDomain.StartsWith("dns.server."))
                    {
                        dnsPolicyFound = true;
                        var prefixLength = "dns.server.".Length;
                        if (searchDomain.IndexOf(':', prefixLength) == -1)
                        {
                            int level = 0;
                            int idx = prefixLength;
                            while (level < 4 && (idx = searchDomain.IndexOf('.', idx + 1)) != -1)
                            {
                                ++level;
                            }
                            if (idx == -1)
                            {
                                // An IPv4 server with no domain after it: nothing to route.
                                rawSearchDomain = String.Empty;
                                Log.Warn("Invalid DNS Search Domain: " + searchDomain);
                            }
                            else
                            {
                            rawSearchDomain = searchDomain.Substring(idx + 1);
                            upstreamDnsServer = searchDomain.Substring(prefixLength, idx - prefixLength);
                            dnsDomains.Add(searchDomain);
                            }
                        }
                        else
                        {
                            // An IPv6 server contains no dots, so the first dot after it splits
                            // server from domain. For example, "dns.server.fd00::53.corp" gives
                            // server "fd00::53" and domain "corp".
                            var idx = searchDomain.IndexOf('.', prefixLength);
                            if (idx != -1)
                            {
                                rawSearchDomain = searchDomain.Substring(idx + 1);
                                upstreamDnsServer = searchDomain.Substring(prefixLength, idx - prefixLength);
                                dnsDomains.Add(searchDomain);
                            }
                            else
                            {
                                rawSearchDomain = String.Empty;
                                Log.Warn("Invalid DNS Search Domain: " + searchDomain);
                            }
                        }
                    }

                    // Plain search domains without the prefix arrive here with an empty upstream
                    // server and are added as ordinary domains.
                    if (rawSearchDomain != String.Empty)
                    {
                        // The domain "default" makes its server a default DNS server, and
                        // "nxdomain" is ignored. Both apply only when a server was parsed, so a
                        // plain "default" entry becomes an ordinary search domain.
                        if (rawSearchDomain == "default" && upstreamDnsServer != String.Empty)
                        {
                            Log.Info("Found special DNS domain .default");
                            Log.Info("Default DNS Server: " + upstreamDnsServer);
                            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, upstreamDnsServer);
                            dnsServers.Add(upstreamDnsServer);
                        }
                        else if (rawSearchDomain == "nxdomain" && upstreamDnsServer != String.Empty)
                        {
                            Log.Info("Skipping special DNS domain .nxdomain");
                        }
                        else
                        {
                            dnsDomainFound = true;
                            SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, rawSearchDomain);
                            if (upstreamDnsServer != String.Empty)
                            {
                                Log.Info("DNS Server " + upstreamDnsServer + " will be used for Domain: " + rawSearchDomain);
                            }
                            else
                            {
                                Log.Info("DNS Domain " + rawSearchDomain + " added");
                            }
                        }
                    }
                }
                // The fallback server is added only when at least one search domain was added, no
                // default server exists, and the device has an IPv4 address.
                if (dnsServers.Count == 0 & dnsDomainFound && _ip4 != null)
                {
                    Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                    dnsServers.Add(_dnsPolicyFallbackServer);
                }
                string dnsServerStr = string.Join(",", dnsServers);
                string dnsDomainStr = string.Join(",", dnsDomains);
                // The rewriter is set up when any "dns.server." entry was seen, even an invalid
                // one. It gets the comma-joined servers and the full original entries, not the
                // parsed domains.
                if (dnsPolicyFound)
                {
                    SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServerStr, dnsDomainStr);
                }
                // Now we can generate the PAC URL
                _proxyPacUpdateDisabled = false;
                ProxyPacUpdated(_currentPacUrl);

                // Setup Enforced PAC URL if informed:
                if (!String.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                    OsProxyConfig osProxyConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                    };
                    var content = osProxyConfig.GetProxyAutoConfigScript();
                    Log.Debug("Pac File Content " + content);
                    if (_enforcePacScript != content)
                    {
                        SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, content);
                        _enforcePacScript = content;
                    }
                }
                else
                {
                    _enforcePacScript = String.Empty;
                }
            }
        }


        /// <summary>
        /// A site that is still registered has a ProxySiteId other than -1. Its gateway is deleted,
        /// and after 500 ms its id is reset and its tunnel closed, before a new background connect
        /// thread starts. After Logout(true) it returns at once.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            // After logout, connect only once, regardless of until the next reconnection the user want to use this adapter, also conserve CPU.
            if (!_keepConnecting) return;
            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                // Give time to proper close current thread
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            Thread thread = new Thread(() => ConnectSite(site))
            {
                IsBackground = true
            };

            thread.Start();
            Thread.Sleep(50);
        }

        /// <summary>
        /// Credentials are snapshotted once, so a connect loop keeps using the credentials it
        /// started with. The loop exits on success, on giving up, on cancellation, or when a newer
        /// Redeploy changes _redeployCount.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            if (_vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            string? p12 = _p12;
            string? ca = _ca;
            if (p12 == null || ca == null)
            {
                Log.Info("Credentials cleared. Aborting connection to site " + site.Name);
                return;
            }

            // The connection loop runs here so it can wait while there is no internet; other redeployment requests may still run concurrently (ReconnectSite)
            int numOfRetries = 0;
            int redeployCount = _redeployCount;
            while (_keepConnecting && redeployCount == _redeployCount)
            {
                // Certificate-type errors are retried five times, 5 s apart. A sixth error gives
                // up, marks the site Down with that code and counts toward _sitesGivenUp. Any
                // other failure retries every 2 s with no limit, and those failures do not reset
                // the certificate count.
                var vpnErrorCode = site.Connect(p12, ca);
                if (vpnErrorCode == VpnErrorCode.None)
                {
                    // A logout or a newer deployment during the attempt leaves this site out.
                    if (!_keepConnecting || redeployCount != _redeployCount)
                    {
                        site.CloseTunnel(false);
                        return;
                    }
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // Two handles are allocated per registration. The site handle is the
                    // control-packet callback parameter, and the device handle is the
                    // close-callback parameter.
                    GCHandle hSite = GCHandle.Alloc(site);
                    GCHandle hDevice = GCHandle.Alloc(this);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr,
                                                                site.Name ?? "",
                                                                site.Ip4 ?? "",
                                                                site.Ip6 ?? "",
                                                                site.Tunnel,
                                                                vpnCtrlCallback, GCHandle.ToIntPtr(hSite),
                                                                vpnCloseCallback, GCHandle.ToIntPtr(hDevice));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    lock (_vpnProxySites)
                    {
                        // Registration makes the site visible to GetProxySiteByVpnId and
                        // SendToServer, and it ends Redeploy's wait for a first site.
                        _vpnProxySites[site.Name] = site;
                    }
                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (var route in site.Routes)
                    {
                        var ipPrefix = route.Split('/');
                        if ((ipPrefix[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (ipPrefix[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                        // Otherwise: there's no route to Ipv6
                    }

                    foreach (var route in site.ExcludedRoutes)
                    {
                        var ipPrefix = route.Split('/');
                        if ((ipPrefix[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (ipPrefix[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    foreach (var route in site.DynamicRoutes)
                    {
                        var ipPrefix = route.Split('/');
                        if ((ipPrefix[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (ipPrefix[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {           
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                        // Otherwise: there's no route to Ipv6
                    }

                    foreach (var route in site.DynamicExcludedRoutes)
                    {
                        var ipPrefix = route.Split('/');
                        if ((ipPrefix[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (ipPrefix[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic excluded route: " + route);
                        }
                    }
                    // Leaves the retry loop after the site is registered.
                    break;
                }
                else if (vpnErrorCode == VpnErrorCode.BadClientCertificate ||
                    vpnErrorCode == VpnErrorCode.BadServerCertificate ||
                    vpnErrorCode == VpnErrorCode.BadCACertificate ||
                    vpnErrorCode == VpnErrorCode.ServerNameError ||
                    vpnErrorCode == VpnErrorCode.CrlMissing ||
                    vpnErrorCode == VpnErrorCode.CrlCertRevoked)
                {
                    numOfRetries++;
                    if (numOfRetries <= 5)
                    {
                        Log.Warn($"SSL Error ({vpnErrorCode}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {numOfRetries}/{5}");
                        if (!SleepWithCancellation(5000))
                        {
                            return; // Abort if connection cancelled
                        }
                    }
                    else
                    {
                        Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        Interlocked.Increment(ref _sitesGivenUp);
                        SetSiteStatus(site.Name, null, null, null, VpnSiteStatus.Down, vpnErrorCode);
                        return; // Break while loop because it's connecting the same site regardless of the IPv
                    }
                }
                else // Connection failure - retry silently (but allow this to be cancelled during shutdown)
                {
                    if (!SleepWithCancellation(2000))
                    {
                        return; // Abort if connection cancelled
                    }
                }
            }
        }

        /// <summary>
        /// Routes must have the form "address/prefix", and the two parts are passed separately. A
        /// route without '/' makes ipPrefix[1] throw. It does nothing after Stop has zeroed the
        /// handle.
        /// </summary>
        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipPrefix = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, ipPrefix[0], ipPrefix[1], siteId);
            }
        }
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipPrefix = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, ipPrefix[0], ipPrefix[1], siteId);
            }
        }

        /// <summary>
        /// Same format and zero-handle rule as AddSiteRoute, but removes the route through the
        /// native delete calls.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipPrefix = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, ipPrefix[0], ipPrefix[1], siteId);
            }
        }
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipPrefix = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, ipPrefix[0], ipPrefix[1], siteId);
            }
        }

        /// <summary>
        /// Blocks in sdp_proxy_run until sdp_proxy_stop is called. A non-zero return throws on this
        /// thread, so _proxyRunning is reset only after a zero return.
        /// </summary>
        void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
            _proxyRunning = false;
        }

        /// <summary>
        /// Sleep for the specified time, but allow immediate cancellation
        /// </summary>
        private bool SleepWithCancellation(int milliseconds)
        {
            // Sleeps in chunks of at most 100 ms and checks _keepConnecting between them. For
            // example, 250 ms becomes 100, 100 and 50. It returns false if connecting was
            // cancelled at any point, including after the last chunk.
            while (milliseconds > 0 && _keepConnecting)
            {
                var sleepTime = Math.Min(100, milliseconds); // Sleep in small chunks to be responsive to cancellation
                Thread.Sleep(sleepTime);
                milliseconds -= sleepTime;
            }
            return _keepConnecting;
        }
    }
}
