/*
 * Manages one VPN site's tunnel: it picks a gateway by health and weight, opens and closes a
 * native tunnel through SslWrapper, and handles the control channel carried over that tunnel.
 * Connect must run before HandleControlPacket, because the READY and app-health branches use the
 * gateway that Connect chose. Incoming control packets are dispatched by subtype: pings are
 * echoed, JSON-RPC payloads are decompressed and forwarded to the device, route lists update the
 * device's dynamic routes, and fragments are reassembled and fed back through the same handler.
 * SendTo is the outbound path; it frames JSON-RPC text, compresses large messages and splits them
 * into fragments when they exceed the 2-byte length field. App-health reports feed CheckAppHealth,
 * which can trigger a reconnect, and the reconnect then goes through PickGateway's preference for
 * the least unhealthy gateway.
 */
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;

namespace Shared.Proxy
{
    /// <summary>
    /// Holds a site's configuration, copied from a VpnSite, along with the live tunnel state for
    /// that site. Only the configuration properties carry JSON attributes.
    /// </summary>
    public class VpnProxySite
    {
        /// <summary>
        /// Device that receives site status changes, forwarded JSON-RPC text, route updates and
        /// reconnect requests.
        /// </summary>
        private readonly ProxyVpnDevice _vpnDevice;

        private const string _debugName = "VPN Proxy Site";

        // Supported Control Messages
        private const byte VpnTypeCtrl              = 0xfa;
        /// <summary>
        /// Subtypes are read from byte 1 of a control packet. Byte 0 holds the control type, and
        /// bytes 2-3 hold the big-endian payload length.
        /// </summary>
        private const byte VpnSubTypeReady          = 0x0;
        private const byte VpnSubTypeStatistics     = 0x1;
        private const byte VpnSubTypePing           = 0x2;
        private const byte VpnSubTypePong           = 0x3;
        private const byte VpnSubTypeRulesInPlace   = 0x4;
        private const byte VpnSubTypeRoutes         = 0x5;
        private const byte VpnSubTypeIpStates       = 0x6;
        private const byte VpnSubTypeJsonRpc        = 0x7;
        /// <summary>
        /// A fragment's payload starts with the inner subtype, then the compression byte, then 4
        /// big-endian bytes giving how many data bytes still follow after this fragment.
        /// </summary>
        private const byte VpnSubTypeFragment       = 0x8;
        private const byte VpnSubTypeAppHealth      = 0x9;
        private const byte VpnSubTypeExcludedRoutes = 0xa;

        // Supported compression types
        private const byte Uncompressed = 0x0;
        /// <summary>
        /// The first payload byte of JSON-RPC and route messages selects the compression. Any value
        /// other than these two is rejected.
        /// </summary>
        private const byte ZlibCompression = 0x2;

        // Route address families
        private const byte IpRouteInet4 = 4;
        /// <summary>
        /// Family byte that opens each route record, followed by a prefix-length byte and then 4 or
        /// 16 address bytes.
        /// </summary>
        private const byte IpRouteInet6 = 6;

        // Control Message sizes
        private const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// One byte for the compression type, placed right after the 4-byte header.
        /// </summary>
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Size of the fragment header: the inner subtype, the compression byte and the 4-byte
        /// remaining length.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// 16384 bytes is the TLS maximum plaintext record size. SendTo refuses larger DTLS
        /// messages instead of sending them.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// Equals 65535 minus the 6-byte fragment header, so the 2-byte length field of a fragment
        /// never overflows.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529; // max jsonrpc fragment data size
        /// <summary>
        /// Equals 65529 plus 4 + 6 header bytes, which is the size of the reusable fragment send
        /// buffer.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65539;       // data len + 4 byte ctrl hdr + 6 byte fragment hdr
        /// <summary>
        /// Native tunnel handle. Zero means no open tunnel, and every connect and close path
        /// restores that meaning on failure or shutdown.
        /// </summary>
        private uint _tunnel;
        /// <summary>
        /// Gateway chosen by the latest Connect. HandleControlPacket, CheckAppHealth and SendTo
        /// read it without a null check.
        /// </summary>
        private VpnGateway _currentVpnGateway = null;
        /// <summary>
        /// Gateway hostname sent to shim_connect. It is empty when the hostname was already an IP
        /// literal, because Lookup then returns it unchanged.
        /// </summary>
        private string _currentHost;
        /// <summary>
        /// Resolved address. It is empty when resolution failed.
        /// </summary>
        private string _currentIP;
        /// <summary>
        /// NAT mode reported by the native layer after a successful connect. It is reset to null
        /// whenever the site goes down.
        /// </summary>
        private string _natMode;
        /// <summary>
        /// Set by a RULES control message and cleared by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady = false;

        // Fragmented messaging vars
        private byte[] fragmentPacket = null;
        /// <summary>
        /// Number of data bytes reassembled so far. Zero means no message is in progress, so the
        /// next fragment is treated as the first one.
        /// </summary>
        private uint fragmentPacketPos = 0;
        /// <summary>
        /// Total data length of the message being reassembled, which is this fragment's data plus
        /// its remaining count.
        /// </summary>
        private uint fragmentTotalLength = 0;
        /// <summary>
        /// Inner subtype and compression byte taken from the first fragment. Every later fragment
        /// must match both.
        /// </summary>
        private byte fragmentSubtype;
        private byte fragmentCompression = 0;

        // Dynamic IP Route discovery handling
        private List<string> _dynamicRoutes;

        // Dynamic IP ExcludedRoute discovery handling
        private List<string> _dynamicExcludedRoutes;


        /// <summary>
        /// Copies the site's configuration; the lists are shared by reference, not cloned.
        /// ProxySiteId starts at -1 until something assigns it, and it is later passed to every
        /// dynamic route add or remove.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            _vpnDevice = vpn;
            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ConnectionBrokers = site.ConnectionBrokers;
            ProxySiteId = -1;
        }

        /// <summary>
        /// Returns the current list object. UpdateDynamicRoutes replaces the field with a new list,
        /// so a list reference taken earlier keeps its old contents.
        /// </summary>
        public List<string> DynamicRoutes => _dynamicRoutes;

        public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        /// <summary>
        /// WhenWritingDefault drops this string from serialized output when it is null.
        /// </summary>
        [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        [JsonPropertyName("Ip4")]
        public string Ip4 { get; set; }

        [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        [JsonPropertyName("Ip6")]
        public string Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        [JsonPropertyName("ConnectionBrokers")]
        public string ConnectionBrokers { get; set; }

        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// Read-only view of the native handle. Zero means the site has no open tunnel.
        /// </summary>
        public uint Tunnel
        {
            get { return _tunnel; }
        }

        /// <summary>
        /// Returns the host unchanged when it already parses as an IP address. Otherwise it
        /// resolves the name and returns one random address from the result, which spreads
        /// connections across multi-address names. It returns "" after logging when resolution
        /// fails with a socket or IO error.
        /// </summary>
        private string Lookup(string host)
        {
            if (IPAddress.TryParse(host, out _))
            {
                return host;
            }

            try
            {
                 // The number 10 is passed through to DNSLookup.Resolve unchanged.
                 DNSLookup.Resolve(host, 10, out IPHostEntry entry);

                Random random = new Random();
                return entry.AddressList[random.Next(0, entry.AddressList.Length)].ToString();
            }
            catch(SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException ae)
            {
                // Handle swallows the AggregateException only if every inner exception is a
                // SocketException. Any other inner exception is rethrown, wrapped in a new
                // AggregateException, to the caller of Connect.
                ae.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    return false;
                    } );
            }
            catch (IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }

            return "";
        }

        /// <summary>
        /// Requires a non-empty Gateways list, since Min throws on an empty sequence. The first
        /// pass does a weighted random pick among gateways that have not died within the last 30
        /// seconds and share the lowest AppsUnhealthy count. A gateway never marked dead has DeadAt
        /// at MinValue, so it always passes the 30-second test.
        /// </summary>
        private VpnGateway PickGateway()
        {
            uint bestunhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
            int weight = 0;
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                    gw.AppsUnhealthy <= bestunhealthy)
                {
                    weight += gw.Weight;
                }
            }
            if (weight > 0)
            {
                // The pick walks the eligible gateways and adds up their weights, returning the
                // first one whose running total exceeds rw. With weights 1 and 3, the total is 4:
                // rw 0 picks the first gateway, and rw 1 to 3 pick the second.
                var rw = new Random().Next(0, weight);
                weight = 0;
                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                        gw.AppsUnhealthy <= bestunhealthy)
                    {
                        weight += gw.Weight;
                        if (weight > rw)
                        {
                            return gw;
                        }
                    }
                }
            }
            // This point is reached when no eligible gateway has a positive weight. The first
            // gateway never marked dead is then preferred.
            foreach (var gw in Gateways)
            {
                if (gw.DeadAt == DateTime.MinValue)
                {
                    return gw;
                }
            }
            // When every gateway has been marked dead and none reports unhealthy apps, the one
            // that died earliest is picked. Otherwise the one with the fewest unhealthy apps is
            // picked, and the first such gateway wins a tie.
            if (bestunhealthy == 0)
            {
                return Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best);
            }
            else
            {
                return Gateways.Aggregate((VpnGateway)null, (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
            }
        }

        /// <summary>
        /// Picks a gateway, clears its health data and its dead mark, and resolves its hostname
        /// before opening the native tunnel. It returns the driver's error code, which is
        /// VpnErrorCode.None on success.
        /// </summary>
        public VpnErrorCode Connect(string p12, string ca)
        {
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;
            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // Lookup returns a hostname that is an IP literal unchanged, so in that case the host
            // is left empty and only the IP is passed. If lookup fails, the IP is "" and the host
            // carries the name.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
            _natMode = null;
            _tunnel = SslWrapper.shim_connect(Name,
                                              _currentHost,
                                              _currentIP,
                                              _currentVpnGateway.Port,
                                              30,
                                              true,
                                              _currentVpnGateway.Protocol.Equals("dtls"),
                                              _currentVpnGateway.Protocol.Equals("quic"),
                                              p12,
                                              ca,
                                              SpaConfigWithMode?.Mode.ToLower(),
                                              SpaConfigWithMode?.Name,
                                              SpaConfigWithMode?.Key,
                                              null,
                                              Utility.Version.ApplicationVersion.Current().Version,
                                              ConnectionBrokers,
                                              out VpnDriverError vpnDriverError);
            // A failure counts if either no handle came back or the driver reported an error. Both
            // cases are handled the same way.
            if (_tunnel == 0 || vpnDriverError.VpnErrorCode != VpnErrorCode.None)
            {
                // Marking the gateway dead keeps PickGateway's weighted pass from choosing it
                // again for 30 seconds.
                _currentVpnGateway.DeadAt = DateTime.Now;
                _natMode = null;
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, vpnDriverError.VpnErrorCode, null);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {vpnDriverError.ToLogString()}"));
                // A handle can come back even when an error was reported, so it is disconnected
                // here to avoid leaving a half-open tunnel behind.
                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
                // The site is reported only as Connected at this point. The Up status follows when
                // the gateway sends a READY control message.
                _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }
            return vpnDriverError.VpnErrorCode;
        }

        /// <summary>
        /// Only logs, and only while a tunnel is open. It sends nothing and closes nothing.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
            }
        }

        /// <summary>
        /// The status report is optional so the caller can close quietly. The rules flag is cleared
        /// even when no tunnel exists, so a later connect starts from a clean state.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _natMode = null;
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
            }

            _tunnelRulesReady = false;

            if (_tunnel == 0)
            {
                return;
            }
            Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));

            // The field is zeroed before shim_disconnect runs, so Tunnel already reads 0 while the
            // native disconnect is in progress.
            var tunCopy = _tunnel;
            _tunnel = 0;
            SslWrapper.shim_disconnect(tunCopy);
            _natMode = null;
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            if ((addr[0] == 0x00) ||
                (addr[0] == 0x7f) ||
                (addr[0] == 0xff && addr[1] == 0xff && addr[2] == 0xff && addr[3] == 0xff) ||
                ((addr[0] & 0xf0) == 0xe0) || //multicast
                (addr[0] == 0xa9 && addr[1] == 0xfe))
                return false;

            return true;
        }

        /// <summary>
        /// Besides the prefixes noted below, it rejects :: (all sixteen bytes zero) and ::1 (only
        /// the last byte set, to 1).
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            // multicast, link local, 2001::/16 or 2002::/16 addresses
            if ((addr[0] == 0xff) || 
                (addr[0] == 0xfe && (addr[1] & 0xc0) == 0x80) ||
                (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))
                return false;

            // null address or localhost
            int i;
            // After the loop, i is the index of the first non-zero byte, or 16 when every byte is
            // zero.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                {
                    break;
                }
            }
            if (i == 16 || i == 15 && addr[15] == 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// With checkHeader, the 2-byte length must match len exactly. For example, len 12 requires
        /// bytes 2-3 to be 0x00 0x08. Without checkHeader, the payload length comes from len alone,
        /// which is how reassembled fragments arrive, since their length bytes are zero. Packets
        /// shorter than the 4-byte header are dropped silently.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            int payloadLen;
            if (checkHeader)
            {
                if (CTRL_MSG_HDR_SIZE + (payloadLen = (packet[2] * 256) + packet[3]) != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                payloadLen = len - CTRL_MSG_HDR_SIZE;
            }

            int pos,endpos;
            byte subtype = packet[1];
            switch (subtype)
            {
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    // Needs a prior Connect, because it reports the gateway id, host and IP chosen
                    // there.
                    _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                    break;
                case VpnSubTypePing:
                    Log.Debug(_debugName.CreateCallerLog("PING"));
                    // Overwrites the subtype in the caller's buffer and writes the same bytes
                    // back. The PONG therefore echoes the PING payload unchanged.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len, 0);
                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                    break;
                case VpnSubTypePong:
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;
                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;
                case VpnSubTypeJsonRpc:
                    Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                    // At least 2 bytes are needed: the compression byte plus at least one byte of
                    // data.
                    if (payloadLen < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                        break;
                    }
                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                    byte[] res = packet;
                    pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    payloadLen--; // remove compression byte
                    if (compression != Uncompressed)
                    {
                        if (compression == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Got compressed SendTo"));
                            // 32k message can blow up to 1 MB with the wrong VT or crypto
                            var decompressedRes = new byte[(int)Math.Min((long)payloadLen * 64, Array.MaxLength)];
                            payloadLen = SslWrapper.shim_unpack(compression, res, pos, payloadLen, decompressedRes, decompressedRes.Length);
                            if (payloadLen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Failed to unpack SendTo"));
                                break;
                            }
                            res = decompressedRes;
                            pos = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Unsupported compression type"));
                            break;
                        }
                    }
                    // The UTF-8 text is forwarded to the device, tagged with this site's name. The
                    // text is not parsed here.
                    _vpnDevice.SendTo(Name, Encoding.UTF8.GetString(res, pos, payloadLen));
                    break;
                case VpnSubTypeExcludedRoutes:
                case VpnSubTypeRoutes:
                    Log.Debug(_debugName.CreateCallerLog($"ROUTES"));

                    // For non EBR sites, ignore routes sent from vpn controller.
                    if (!EntitlementBasedRouting)
                    {
                        break;
                    }

                    // An empty payload is treated as uncompressed with zero route bytes. That
                    // yields an empty list, so UpdateDynamicRoutes then removes every dynamic
                    // route of this kind.
                    byte routesCompression = payloadLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : (byte)0;
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{routesCompression}'"));
                    byte[] routesData = packet;
                    int routesPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int routesLen = payloadLen > 0 ? payloadLen - CTRL_COMPRESSION_HDR_SIZE : 0;

                    if (routesCompression != Uncompressed)
                    {
                        if (routesCompression == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                            // 32k message can blow up to 1 MB with the wrong VT or crypto
                            var decompressedRoutes = new byte[(int)Math.Min((long)routesLen * 64, Array.MaxLength)];
                            routesLen = SslWrapper.shim_unpack(routesCompression, routesData, routesPos, routesLen, decompressedRoutes, decompressedRoutes.Length);
                            if (routesLen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                break;
                            }
                            routesData = decompressedRoutes;
                            routesPos = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            break;
                        }
                    }

                    var dynamicRoutes = new List<string>();
                    endpos = routesLen + routesPos;

                    while (routesPos < endpos)
                    {
                        if (routesPos + 2 > endpos)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {routesPos}/{endpos}"));
                            break;
                        }
                        var family = routesData[routesPos];
                        var subnet = routesData[routesPos + 1];
                        routesPos += 2;
                        string newroute = null;

                        // A prefix length above 32 (or above 128 for IPv6) makes the record fall
                        // through to the illegal-family branch.
                        if (family == IpRouteInet4 && subnet <= 32)
                        {
                            if (routesPos + 4 > endpos)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {routesPos}/{endpos}"));
                                break;
                            }
                            var ipv4_bytes = new byte[4];
                            Array.Copy(routesData, routesPos, ipv4_bytes, 0, 4);
                            // The record is skipped when the site has no address of that family,
                            // the prefix length is zero, or the address is not routable. Its bytes
                            // are still consumed so parsing stays aligned.
                            if (Ip4 != null && subnet > 0 && IsIP4Routeable(ipv4_bytes))
                                newroute = (new IPAddress(ipv4_bytes))?.ToString() + "/" + subnet.ToString();

                            routesPos += 4;
                        }
                        else if (family == IpRouteInet6 && subnet <= 128)
                        {
                            if (routesPos + 16 > endpos)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {routesPos}/{endpos}"));
                                break;
                            }
                            var ipv6_bytes = new byte[16];
                            Array.Copy(routesData, routesPos, ipv6_bytes, 0, 16);
                            if (Ip6 != null && subnet > 0 && IsIP6Routeable(ipv6_bytes))
                                newroute = (new IPAddress(ipv6_bytes))?.ToString() + "/" + subnet.ToString();

                            routesPos += 16;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Got illegal address family"));
                            break;
                        }

                        // Duplicate routes within one message are stored only once.
                        if (newroute != null && !dynamicRoutes.Exists(x => x.Equals(newroute)))
                        {
                            dynamicRoutes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }
                    // The message subtype decides which list is updated, so both route subtypes
                    // share the parsing above.
                    UpdateDynamicRoutes(dynamicRoutes, packet[1] == VpnSubTypeExcludedRoutes); // 0x05 == Routes, 0x0a == ExcludedRoutes
                    break;
                case VpnSubTypeFragment:
                    // A fragment must carry at least one data byte after its 6-byte header.
                    // Otherwise any reassembly in progress is abandoned.
                    if (payloadLen <= CTRL_FRAGMENT_HDR_SIZE)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    // Remaining count of data bytes still to follow after this fragment, read from
                    // payload bytes 2-5.
                    uint remainingLen = GetUInt32(packet, 6);
                    uint fragmentLen = (uint)(payloadLen - CTRL_FRAGMENT_HDR_SIZE);
                    // The total size is checked in 64-bit arithmetic so that the full message plus
                    // its 5 header bytes can fit in one array.
                    if ((ulong)remainingLen + fragmentLen > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too large fragmented message"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    // With no reassembly in progress, this fragment starts a new message. The
                    // buffer is sized for this fragment only and grown as later fragments arrive.
                    if (fragmentPacketPos == 0)
                    {
                        fragmentSubtype = packet[4];
                        fragmentCompression = packet[5];
                        fragmentTotalLength = remainingLen + fragmentLen;
                        fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentLen];
                    }
                    else
                    {
                        // A later fragment must match the first fragment's subtype and
                        // compression. Its data plus remaining count must also equal what is still
                        // missing; otherwise the partial message is discarded.
                        if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression || 
                            fragmentTotalLength - fragmentPacketPos != remainingLen + fragmentLen)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }
                        long needed = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentPacketPos + fragmentLen;
                        if (fragmentPacket.Length < needed)
                        {
                            long full = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentTotalLength;
                            // Growth doubles the buffer but never goes past the full message size.
                            // For example, after a 65529-byte first fragment of a 70000-byte
                            // message, the buffer is 65534 bytes. The second fragment needs 70005
                            // bytes, so the buffer becomes min(max(70005, 131068), 70005) = 70005.
                            long newSize = Math.Min(Math.Max(needed, (long)fragmentPacket.Length * 2), full);
                            Array.Resize(ref fragmentPacket, (int)newSize);
                        }
                    }
                    // Fragment data starts at byte 10, after the 4-byte control header and the
                    // 6-byte fragment header.
                    Array.Copy(packet, 10, fragmentPacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, fragmentLen);
                    fragmentPacketPos += fragmentLen;
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        // Builds a standard control header around the reassembled data. The length
                        // bytes are left at zero because the recursive call runs without
                        // checkHeader and takes the length from len.
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = 0;
                        fragmentPacket[3] = 0;
                        fragmentPacket[CTRL_MSG_HDR_SIZE] = fragmentCompression;
                        HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    break;
                case VpnSubTypeAppHealth:
                    // Health reports only matter when there is another gateway that could be
                    // switched to.
                    if (Gateways.Count <= 1)
                    {
                        break;
                    }

                    // The 9-byte payload is one byte that is not read here, followed by the
                    // big-endian total app count at offset 5 and the unhealthy app count at offset
                    // 9.
                    if (payloadLen == 9)
                    {
                        _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                        _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                        if (!CheckAppHealth())
                        {
                            _vpnDevice.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns false when some gateway looks healthier than the current one, and the caller
        /// then asks the device to reconnect the site. Health data older than 600 seconds is
        /// cleared first, which counts that gateway as having zero unhealthy apps.
        /// </summary>
        public bool CheckAppHealth()
        {
            // zero app health if old enough
            var now = DateTime.Now;
            foreach (var gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue)
                {
                    if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Reset AppHealth for gateway with id '" + gw.Id + "'"));
                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
                }
            }

            // look for healthier gateways
            foreach (var gw in Gateways)
            {
                // A gateway only qualifies if it was not marked dead in the last 120 seconds. For
                // example, if the current gateway reports 3 unhealthy apps and another reports 0,
                // the method returns false.
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads 4 bytes in big-endian order. For example, 00 00 01 02 gives 258. The caller must
        /// ensure pos + 3 is within the buffer.
        /// </summary>
        private uint GetUInt32(byte[] buffer, int pos)
        {
            return ((uint)buffer[pos] << 24) | ((uint)buffer[pos + 1] << 16) | ((uint)buffer[pos + 2] << 8) | ((uint)buffer[pos + 3]);
        }

        // update dynamic routes
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            // Compares the new list with the stored one for the chosen kind. The device receives
            // only the differences, keyed by ProxySiteId, and the new list then becomes the stored
            // one.
            List<string> existingRoutes = excluded? _dynamicExcludedRoutes:_dynamicRoutes;

            foreach(var route in existingRoutes)
            {
                // Static routes were never added as dynamic ones, so they are not removed either.
                if (routes.Exists(x => x.Equals(route)) == false &&
                    Routes.Exists(x => x.Equals(route)) == false)
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                    {
                        _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            // A new route is added only if it was not stored before and is not a static route.
            // Static routes can still end up in the stored list, and the check above keeps them
            // from being removed later.
            foreach(var route in routes)
            {
                if (existingRoutes.Exists(x => x.Equals(route)) == false &&
                    Routes.Exists(x => x.Equals(route)) == false)
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                    {
                        _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpnDevice.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }

            // The stored field is replaced by the caller's list object, not merged into the
            // existing one.
            if (excluded)
            {
                _dynamicExcludedRoutes = routes;
            }
            else
            {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Frames msg as a JSON-RPC control message and returns true only if every write reported
        /// the full byte count. For example, a 50-byte message is not compressed, so len becomes
        /// 51, the length bytes are 0x00 0x33, and 55 bytes are written.
        /// </summary>
        public bool SendTo(string msg)
        {
            byte[] arr = Encoding.UTF8.GetBytes(msg);
            int len = arr.Length;
            // 4 byte msg hdr + 1 byte compression hdr
            byte[] buf = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + len];
            buf[0] = VpnTypeCtrl;
            buf[1] = VpnSubTypeJsonRpc;
            buf[CTRL_MSG_HDR_SIZE] = Uncompressed;
            System.Buffer.BlockCopy(arr, 0, buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
            bool result;
            if (len > 100)
            {
                // Messages over 100 bytes are compressed into buf after the header, with an output
                // limit equal to the original length. Compressed data is used only if it fits in
                // that limit and the packer returns a positive size.
                int packedLen = SslWrapper.shim_pack(ZlibCompression, arr, len, buf, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
                if (packedLen > 0)
                {
                    len = packedLen;
                    buf[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }
            // From here on, len includes the compression byte, which matches the payload length
            // that HandleControlPacket expects.
            len++;
            // On DTLS, a message whose header plus payload exceeds one TLS record is refused
            // without sending.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                result = false;
            }
            else if (len > ushort.MaxValue) // Max size of 2 byte length
            {
                // Need to split packet, since it is too large.
                // We know that due to shifting, that the packet will fit into 64k...
                result = true;
                int sentlen = 0;
                // The fragment path counts only data bytes, so the compression byte is removed
                // from len again. That byte travels in each fragment header instead.
                len--;
                byte[] fragment = new byte[MAX_PACKET_SIZE];
                while (sentlen < len)
                {
                    fragment[0] = VpnTypeCtrl;
                    fragment[1] = VpnSubTypeFragment;
                    // Each fragment carries at most 65529 data bytes. For example, 70000 bytes go
                    // out as 65529 bytes with remaining count 4471, then 4471 bytes with remaining
                    // count 0.
                    int payloadLen = len - sentlen;
                    if (payloadLen > MAX_FRAGMENT_DATA_LEN)
                    {
                        payloadLen = MAX_FRAGMENT_DATA_LEN;
                    }
                    fragment[2] = (byte)((payloadLen + CTRL_FRAGMENT_HDR_SIZE) >> 8);
                    fragment[3] = (byte)((payloadLen + CTRL_FRAGMENT_HDR_SIZE) & 0xFF);
                    fragment[4] = VpnSubTypeJsonRpc;
                    fragment[5] = buf[CTRL_MSG_HDR_SIZE];
                    int seqLen = len - sentlen - payloadLen;
                    fragment[6] = (byte)((seqLen >> 24) & 0xFF);
                    fragment[7] = (byte)((seqLen >> 16) & 0xFF);
                    fragment[8] = (byte)((seqLen >> 8) & 0xFF);
                    fragment[9] = (byte)((seqLen >> 0) & 0xFF);
                    System.Array.Copy(buf, CTRL_COMPRESSION_HDR_SIZE + CTRL_MSG_HDR_SIZE + sentlen, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, payloadLen);
                    // A short write ends the send after the fragments already written, and the
                    // method returns false.
                    if (SslWrapper.shim_write(_tunnel, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + payloadLen, 0) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + payloadLen)
                    {
                        result = false;
                        break;
                    }
                    sentlen += payloadLen;
                }
            }
            else
            {
                // The length fits in 2 bytes here because longer messages took the fragment path.
                buf[2] = (byte)(len / 256);
                buf[3] = (byte)(len % 256);
                result = SslWrapper.shim_write(_tunnel, buf, CTRL_MSG_HDR_SIZE + len, 0) == CTRL_MSG_HDR_SIZE + len;
            }
            return result;
        }
    }
}
