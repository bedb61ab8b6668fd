// Stand-in for the product's native SdpProxyWrapper library: the local HTTP proxy (and PAC
// server) that sends each request through the tunnel of the gateway serving its host. Managed,
// with only the members the client calls. It listens on the first free port of the proxy and PAC
// port ranges, serves a PAC script that sends the gateways' routes and DNS domains to the proxy
// (and everything else to the system's own PAC script, the default proxy or DIRECT), reads each
// gateway's tunnel and hands its control packets to the device's callback, and reports a closed
// tunnel. A request for a host the routes (or DNS domains) give to a gateway is carried inside
// that gateway's tunnel as a TCP connection in IPv4 packets from the site's address (TunnelTcp);
// other hosts are reached directly.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Evsatix.Stubs.Tunnel;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCtrlCallback(long gatewayId, nint buffer, int length, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCloseCallback(long gatewayId, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyLogCallback(string message, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyErrorCallback(string message, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyPacCallback(string pacUrl);

    /// <summary>
    /// The PAC script's path starts with this; the number after it changes with its content.
    /// </summary>
    public const string PacPathPrefix = "/sdp_proxy_pac_";

    private static readonly ConcurrentDictionary<nint, LocalProxy> Proxies = new();
    private static int _lastProxy;

    /// <summary>
    /// Creates a local proxy.
    /// </summary>
    public static nint sdp_proxy_new()
    {
        var handle = (nint)Interlocked.Increment(ref _lastProxy);
        Proxies[handle] = new LocalProxy();
        return handle;
    }

    public static void sdp_proxy_free(nint proxy)
    {
        if (Proxies.TryRemove(proxy, out var local))
        {
            local.Stop();
        }
    }

    /// <summary>
    /// Runs the proxy until it is stopped; 0 when it ended normally.
    /// </summary>
    public static int sdp_proxy_run(nint proxy) => Get(proxy).Run();

    public static void sdp_proxy_stop(nint proxy) => Get(proxy).Stop();

    /// <summary>
    /// Drops every gateway (closing its tunnel), route and DNS setting.
    /// </summary>
    public static void sdp_proxy_reset(nint proxy) => Get(proxy).Reset();

    public static void sdp_proxy_set_listen_host(nint proxy, string host) => Get(proxy).ListenHost = host;

    public static void sdp_proxy_set_pac_listen_host(nint proxy, string host) => Get(proxy).PacListenHost = host;

    /// <summary>
    /// The proxy listens on the first free port of the range.
    /// </summary>
    public static void sdp_proxy_set_listen_port_range(nint proxy, ushort firstPort, sbyte count) =>
        Get(proxy).ProxyPorts = (firstPort, count);

    /// <summary>
    /// The PAC script is served on the first free port of the range.
    /// </summary>
    public static void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort firstPort, sbyte count) =>
        Get(proxy).PacPorts = (firstPort, count);

    public static void sdp_proxy_set_logcallback(nint proxy, ProxyLogCallback callback, int level)
    {
        Get(proxy).LogCallback = callback;
        Get(proxy).LogLevel = level;
    }

    public static void sdp_proxy_set_errorcallback(nint proxy, ProxyErrorCallback callback, nint param) =>
        Get(proxy).ErrorCallback = (message) => callback(message, param);

    public static void sdp_proxy_set_paccallback(nint proxy, ProxyPacCallback callback) =>
        Get(proxy).PacCallback = callback;

    /// <summary>
    /// The PAC script of the system's own settings, for hosts no gateway serves.
    /// </summary>
    public static void sdp_proxy_set_current_pac_script(nint proxy, string script) =>
        Get(proxy).Change(local => local.CurrentPacScript = script ?? "");

    public static void sdp_proxy_update_current_pac_script(nint proxy, string script) =>
        Get(proxy).Change(local => local.CurrentPacScript = script ?? "");

    /// <summary>
    /// The upstream proxy for hosts no gateway serves.
    /// </summary>
    public static void sdp_proxy_set_default_proxy(nint proxy, string hostAndPort) =>
        Get(proxy).Change(local => local.DefaultProxy = hostAndPort);

    public static void sdp_proxy_add_noproxy_regexp(nint proxy, string pattern) =>
        Get(proxy).Change(local => local.NoProxy.Add(pattern));

    /// <summary>
    /// Serves traffic through the tunnel; returns the gateway's id.
    /// </summary>
    public static long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrlCallback, nint siteParam, VpnCloseCallback closeCallback, nint deviceParam)
    {
        return Get(proxy).AddGateway(new GatewayEntry(name, ip4, ip6, tunnel, ctrlCallback, siteParam, closeCallback, deviceParam));
    }

    public static void sdp_proxy_del_gateway(nint proxy, long gatewayId) => Get(proxy).DeleteGateway(gatewayId);

    public static void sdp_proxy_add_route(nint proxy, string ip, string prefixLength, long gatewayId) =>
        Get(proxy).Change(local => local.Routes.Add(new Route(ip, prefixLength, gatewayId)));

    public static void sdp_proxy_add_excluded_route(nint proxy, string ip, string prefixLength, long gatewayId) =>
        Get(proxy).Change(local => local.ExcludedRoutes.Add(new Route(ip, prefixLength, gatewayId)));

    public static void sdp_proxy_del_route(nint proxy, string ip, string prefixLength, long gatewayId) =>
        Get(proxy).Change(local => local.Routes.Remove(new Route(ip, prefixLength, gatewayId)));

    public static void sdp_proxy_del_excluded_route(nint proxy, string ip, string prefixLength, long gatewayId) =>
        Get(proxy).Change(local => local.ExcludedRoutes.Remove(new Route(ip, prefixLength, gatewayId)));

    public static void sdp_proxy_add_dns_server(nint proxy, string server) =>
        Get(proxy).Change(local => local.DnsServers.Add(server));

    public static void sdp_proxy_add_dns_search_domain(nint proxy, string domain) =>
        Get(proxy).Change(local => local.SearchDomains.Add(domain));

    /// <summary>
    /// Servers and entries are comma-separated.
    /// </summary>
    public static void sdp_proxy_setup_dns_rewriter(nint proxy, string servers, string entries) =>
        Get(proxy).Change(local => local.DnsRewriter = (servers, entries));

    private static LocalProxy Get(nint proxy) =>
        Proxies.TryGetValue(proxy, out var local) ? local : throw new ArgumentException($"No proxy {proxy}.");

    private sealed record Route(string Ip, string PrefixLength, long GatewayId)
    {
        public bool Contains(IPAddress address)
        {
            if (!IPAddress.TryParse(Ip, out var network) || !int.TryParse(PrefixLength, out var prefix) ||
                network.AddressFamily != address.AddressFamily)
            {
                return false;
            }

            var a = network.GetAddressBytes();
            var b = address.GetAddressBytes();
            for (var bit = 0; bit < prefix && bit < a.Length * 8; bit++)
            {
                var mask = 0x80 >> (bit % 8);
                if ((a[bit / 8] & mask) != (b[bit / 8] & mask))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The PAC test for an IPv4 route: isInNet with the dotted mask of its prefix.
        /// </summary>
        public string? PacCondition()
        {
            if (!IPAddress.TryParse(Ip, out var network) || network.AddressFamily != AddressFamily.InterNetwork ||
                !int.TryParse(PrefixLength, out var prefix) || prefix is < 0 or > 32)
            {
                return null;
            }

            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            var dotted = $"{mask >> 24}.{(mask >> 16) & 255}.{(mask >> 8) & 255}.{mask & 255}";
            return $"isInNet(ip, \"{Ip}\", \"{dotted}\")";
        }
    }

    private sealed record GatewayEntry(string Name, string Ip4, string Ip6, uint Tunnel, VpnCtrlCallback CtrlCallback,
        nint SiteParam, VpnCloseCallback CloseCallback, nint DeviceParam)
    {
        public long Id { get; set; }

        public volatile bool Deleted;

        /// <summary>
        /// The connections carried in the tunnel, by remote address, remote port and local port.
        /// </summary>
        public ConcurrentDictionary<(string, ushort, ushort), TunnelTcpConnection> Connections { get; } = new();
    }

    private sealed class LocalProxy
    {
        private readonly object _lock = new();
        private readonly Dictionary<long, GatewayEntry> _gateways = new();
        private readonly CancellationTokenSource _stop = new();
        private long _lastGateway;
        private int _pacVersion;
        private int _pacPort;
        private int _proxyPort;
        private int _lastLocalPort;

        public string ListenHost { get; set; } = "localhost";
        public string PacListenHost { get; set; } = "localhost";
        public (ushort First, sbyte Count) ProxyPorts { get; set; } = (3128, 1);
        public (ushort First, sbyte Count) PacPorts { get; set; } = (3198, 1);
        public ProxyLogCallback? LogCallback { get; set; }
        public int LogLevel { get; set; }
        public Action<string>? ErrorCallback { get; set; }
        public ProxyPacCallback? PacCallback { get; set; }
        public string CurrentPacScript { get; set; } = "";
        public string? DefaultProxy { get; set; }
        public List<string> NoProxy { get; } = new();
        public List<Route> Routes { get; } = new();
        public List<Route> ExcludedRoutes { get; } = new();
        public List<string> DnsServers { get; } = new();
        public List<string> SearchDomains { get; } = new();
        public (string Servers, string Entries)? DnsRewriter { get; set; }

        public int Run()
        {
            TcpListener proxyListener, pacListener;
            try
            {
                (proxyListener, _proxyPort) = Listen(ListenHost, ProxyPorts);
                (pacListener, _pacPort) = Listen(PacListenHost, PacPorts);
            }
            catch (SocketException e)
            {
                ErrorCallback?.Invoke($"No free port to listen on: {e.Message}");
                return -1;
            }

            Write(Debug.LogLevel.Info, $"Proxy on {ListenHost}:{_proxyPort}, PAC script on {PacListenHost}:{_pacPort}");
            var accepting = new[]
            {
                Accept(proxyListener, ServeProxy),
                Accept(pacListener, ServePac)
            };
            Task.WaitAll(accepting);
            proxyListener.Stop();
            pacListener.Stop();
            return 0;
        }

        public void Stop()
        {
            _stop.Cancel();
            Reset();
        }

        public void Reset()
        {
            List<GatewayEntry> gateways;
            lock (_lock)
            {
                gateways = _gateways.Values.ToList();
                _gateways.Clear();
                Routes.Clear();
                ExcludedRoutes.Clear();
                DnsServers.Clear();
                SearchDomains.Clear();
                DnsRewriter = null;
            }

            // The tunnels of the gateways dropped are closed with them.
            gateways.ForEach(gateway =>
            {
                gateway.Deleted = true;
                SslWrapper.shim_disconnect(gateway.Tunnel);
            });
        }

        public void Change(Action<LocalProxy> change)
        {
            lock (_lock)
            {
                change(this);
            }

            PacChanged();
        }

        public long AddGateway(GatewayEntry gateway)
        {
            lock (_lock)
            {
                gateway.Id = ++_lastGateway;
                _gateways[gateway.Id] = gateway;
            }

            new Thread(() => ReadTunnel(gateway)) { IsBackground = true, Name = "sdp proxy " + gateway.Name }.Start();
            PacChanged();
            return gateway.Id;
        }

        public void DeleteGateway(long gatewayId)
        {
            lock (_lock)
            {
                if (_gateways.Remove(gatewayId, out var gateway))
                {
                    gateway.Deleted = true;
                }

                Routes.RemoveAll(route => route.GatewayId == gatewayId);
                ExcludedRoutes.RemoveAll(route => route.GatewayId == gatewayId);
            }

            PacChanged();
        }

        /// <summary>
        /// Hands each control packet of the tunnel to the site; a tunnel that closes while its
        /// gateway is still served is reported to the device.
        /// </summary>
        private void ReadTunnel(GatewayEntry gateway)
        {
            while (!gateway.Deleted)
            {
                var packet = SslWrapper.ReadPacket(gateway.Tunnel);
                if (packet == null)
                {
                    break;
                }

                if (gateway.Deleted)
                {
                    return;
                }

                if (packet[0] != 0xFA)
                {
                    var segment = TcpSegment.Parse(packet);
                    if (segment != null && gateway.Connections.TryGetValue(
                            (segment.Source.ToString(), segment.SourcePort, segment.DestinationPort), out var connection))
                    {
                        connection.Receive(segment);
                    }
                    else
                    {
                        Write(Debug.LogLevel.Trace, $"{gateway.Name}: IP packet of {packet.Length} bytes for no connection");
                    }

                    continue;
                }

                var buffer = Marshal.AllocHGlobal(packet.Length);
                try
                {
                    Marshal.Copy(packet, 0, buffer, packet.Length);
                    gateway.CtrlCallback(gateway.Id, buffer, packet.Length, gateway.SiteParam);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            if (!gateway.Deleted && !_stop.IsCancellationRequested)
            {
                Write(Debug.LogLevel.Info, $"Tunnel of gateway '{gateway.Name}' closed");
                gateway.CloseCallback(gateway.Id, gateway.DeviceParam);
            }
        }

        /// <summary>
        /// Once a gateway serves traffic, each change of what the PAC script says gets a new PAC
        /// URL, so that readers of the old one fetch it again.
        /// </summary>
        private void PacChanged()
        {
            string? url = null;
            lock (_lock)
            {
                if (_gateways.Count > 0 && _pacPort != 0)
                {
                    url = $"http://{PacListenHost}:{_pacPort}{PacPathPrefix}{++_pacVersion}.pac";
                }
            }

            if (url != null)
            {
                PacCallback?.Invoke(url);
            }
        }

        public string PacScript()
        {
            lock (_lock)
            {
                var proxy = $"PROXY {ListenHost}:{_proxyPort}";
                var fallback = DefaultProxy != null ? $"\"PROXY {DefaultProxy}; DIRECT\"" : "\"DIRECT\"";
                var script = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(CurrentPacScript))
                {
                    script.AppendLine(Regex.Replace(CurrentPacScript, @"\bFindProxyForURL\b", "SystemFindProxyForURL"));
                    fallback = "SystemFindProxyForURL(url, host)";
                }

                script.AppendLine("function FindProxyForURL(url, host) {");
                foreach (var pattern in NoProxy)
                {
                    script.AppendLine($"  if (shExpMatch(host, \"{pattern}\")) return {fallback};");
                }

                foreach (var domain in SearchDomains)
                {
                    script.AppendLine($"  if (dnsDomainIs(host, \".{domain.TrimStart('.')}\")) return \"{proxy}\";");
                }

                script.AppendLine("  var ip = dnsResolve(host);");
                script.AppendLine("  if (!ip) return " + fallback + ";");
                foreach (var condition in ExcludedRoutes.Select(route => route.PacCondition()).OfType<string>())
                {
                    script.AppendLine($"  if ({condition}) return {fallback};");
                }

                foreach (var condition in Routes.Select(route => route.PacCondition()).OfType<string>())
                {
                    script.AppendLine($"  if ({condition}) return \"{proxy}\";");
                }

                script.AppendLine($"  return {fallback};");
                script.AppendLine("}");
                return script.ToString();
            }
        }

        private static (TcpListener, int) Listen(string host, (ushort First, sbyte Count) ports)
        {
            var address = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host);
            SocketException? last = null;
            for (var port = ports.First; port < ports.First + Math.Max((int)ports.Count, 1); port++)
            {
                var listener = new TcpListener(address, port);
                try
                {
                    listener.Start();
                    return (listener, port);
                }
                catch (SocketException e)
                {
                    last = e;
                }
            }

            throw last ?? new SocketException((int)SocketError.AddressAlreadyInUse);
        }

        private async Task Accept(TcpListener listener, Func<TcpClient, Task> serve)
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            await serve(client).ConfigureAwait(false);
                        }
                        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
                        {
                            Write(Debug.LogLevel.Debug, "Connection ended: " + e.Message);
                        }
                    }
                });
            }
        }

        private async Task ServePac(TcpClient client)
        {
            var stream = client.GetStream();
            var (requestLine, _) = await ReadHead(stream).ConfigureAwait(false);
            var path = requestLine.Split(' ').ElementAtOrDefault(1) ?? "";
            if (path.StartsWith(PacPathPrefix, StringComparison.Ordinal))
            {
                await Answer(stream, "200 OK", "application/x-ns-proxy-autoconfig", PacScript()).ConfigureAwait(false);
            }
            else
            {
                await Answer(stream, "404 Not Found", "text/plain", "Not found\n").ConfigureAwait(false);
            }
        }

        private async Task ServeProxy(TcpClient client)
        {
            var stream = client.GetStream();
            var (requestLine, head) = await ReadHead(stream).ConfigureAwait(false);
            var parts = requestLine.Split(' ');
            if (parts.Length < 3)
            {
                await Answer(stream, "400 Bad Request", "text/plain", "Bad request\n").ConfigureAwait(false);
                return;
            }

            var connect = parts[0] == "CONNECT";
            string host;
            int port;
            if (connect)
            {
                var target = parts[1];
                var colon = target.LastIndexOf(':');
                host = target[..colon].Trim('[', ']');
                port = int.Parse(target[(colon + 1)..]);
            }
            else
            {
                var url = new Uri(parts[1]);
                host = url.Host.Trim('[', ']');
                port = url.Port;
            }

            var (gateway, address) = GatewayFor(host);
            if (gateway != null)
            {
                await CarryAsync(stream, gateway, address, port, connect ? null : Request(parts, head)).ConfigureAwait(false);
                return;
            }

            using var upstream = new TcpClient();
            await upstream.ConnectAsync(host, port).ConfigureAwait(false);
            var upstreamStream = upstream.GetStream();
            if (connect)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n")).ConfigureAwait(false);
            }
            else
            {
                await upstreamStream.WriteAsync(Request(parts, head)).ConfigureAwait(false);
            }

            await Task.WhenAny(stream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(stream)).ConfigureAwait(false);
        }

        /// <summary>
        /// A proxy request as the origin server takes it: the path instead of the whole URL.
        /// </summary>
        private static byte[] Request(string[] parts, string head)
        {
            var origin = new Uri(parts[1]).PathAndQuery;
            var rest = head[(head.IndexOf("\r\n", StringComparison.Ordinal) + 2)..];
            return Encoding.ASCII.GetBytes($"{parts[0]} {origin} {parts[2]}\r\n{rest}");
        }

        /// <summary>
        /// Carries the client's connection to the address inside the gateway's tunnel, from the
        /// site's IPv4 address; request is the head to send first (null for CONNECT).
        /// </summary>
        private async Task CarryAsync(NetworkStream stream, GatewayEntry gateway, IPAddress? address, int port, byte[]? request)
        {
            if (address is not { AddressFamily: AddressFamily.InterNetwork } || !IPAddress.TryParse(gateway.Ip4, out var siteAddress))
            {
                await Answer(stream, "502 Bad Gateway", "text/plain",
                    $"No IPv4 address to reach through gateway '{gateway.Name}'\n").ConfigureAwait(false);
                return;
            }

            var localPort = (ushort)(40000 + Interlocked.Increment(ref _lastLocalPort) % 20000);
            var key = (address.ToString(), (ushort)port, localPort);
            var connection = new TunnelTcpConnection(siteAddress, localPort, address, (ushort)port,
                packet => SslWrapper.shim_write(gateway.Tunnel, packet, packet.Length, 0));
            var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.OnData = data =>
            {
                try
                {
                    if (data == null)
                    {
                        ended.TrySetResult();
                    }
                    else
                    {
                        stream.Write(data);
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                    ended.TrySetResult();
                }
            };
            gateway.Connections[key] = connection;
            try
            {
                connection.Connect();
                var opened = await Task.WhenAny(connection.Connected, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) ==
                             connection.Connected && connection.Connected.Result;
                if (!opened)
                {
                    await Answer(stream, "502 Bad Gateway", "text/plain",
                        $"{address}:{port} could not be reached through gateway '{gateway.Name}'\n").ConfigureAwait(false);
                    return;
                }

                if (request == null)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n")).ConfigureAwait(false);
                }
                else
                {
                    connection.Send(request);
                }

                var sending = Task.Run(async () =>
                {
                    var buffer = new byte[16384];
                    int read;
                    try
                    {
                        while ((read = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                        {
                            connection.Send(buffer.AsSpan(0, read));
                        }
                    }
                    catch (Exception e) when (e is IOException or ObjectDisposedException)
                    {
                    }

                    connection.Close();
                });
                // The other end closing ends the connection; the client closing leaves it some time
                // to answer.
                await Task.WhenAny(ended.Task, sending.ContinueWith(_ => Task.Delay(TimeSpan.FromSeconds(30))).Unwrap())
                    .ConfigureAwait(false);
                connection.Close();
            }
            finally
            {
                gateway.Connections.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// The gateway whose route holds the host's address, or whose DNS domain holds the host,
        /// with the address to reach; no gateway when none serves the host.
        /// </summary>
        private (GatewayEntry?, IPAddress?) GatewayFor(string host)
        {
            IPAddress[] addresses;
            try
            {
                addresses = IPAddress.TryParse(host, out var literal) ? [literal] : Dns.GetHostAddresses(host);
            }
            catch (SocketException)
            {
                addresses = [];
            }

            lock (_lock)
            {
                if (SearchDomains.Any(domain => host.EndsWith("." + domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
                {
                    return (_gateways.Values.FirstOrDefault(), addresses.FirstOrDefault());
                }

                foreach (var address in addresses)
                {
                    if (ExcludedRoutes.Any(route => route.Contains(address)))
                    {
                        continue;
                    }

                    var route = Routes.FirstOrDefault(r => r.Contains(address));
                    if (route != null && _gateways.TryGetValue(route.GatewayId, out var gateway))
                    {
                        return (gateway, address);
                    }
                }
            }

            return (null, null);
        }

        /// <summary>
        /// The request line and the whole head (up to the empty line) of an HTTP request.
        /// </summary>
        private static async Task<(string, string)> ReadHead(NetworkStream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && head.Length < 65536)
            {
                if (await stream.ReadAsync(one).ConfigureAwait(false) == 0)
                {
                    break;
                }

                head.Append((char)one[0]);
            }

            var text = head.ToString();
            var end = text.IndexOf("\r\n", StringComparison.Ordinal);
            return (end < 0 ? text : text[..end], text);
        }

        private static async Task Answer(NetworkStream stream, string status, string type, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
            await stream.WriteAsync(bytes).ConfigureAwait(false);
        }

        private void Write(Debug.LogLevel level, string message)
        {
            if ((int)level >= LogLevel)
            {
                LogCallback?.Invoke(message, (int)level);
            }
        }
    }
}
