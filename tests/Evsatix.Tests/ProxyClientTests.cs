/*
 * Runs the proxy client end to end and checks the proxy device's rules on its own.
 * ProxyClientTests starts the built proxy program, or a ProxyVpnDriver facing a GatewayServer and
 * a WebServer, and reads back the registry as JSON files in the folder that EVSATIX_REGISTRY_DIR
 * names. ProxyDeviceRuleTests builds ProxyDevice and VpnProxySite objects directly and feeds them
 * packets made by ControlPacket. Both classes join one collection, because the environment
 * variable and the device's proxy settings are shared by the whole process. Certificates issues a
 * fresh CA and client PKCS#12 for each test that needs them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsatix.Stubs.Gateway;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Shared.Vpn;
using Stratus.WindowsClient.Proxy;

namespace Evsatix.Tests;

/// <summary>
/// The proxy client's device, as LogicFactory.Proxy hands it to the session: a ProxyVpnDriver
/// deployed with a site config, reaching the stand-in gateway through the tunnel stand-in, and the
/// local proxy's PAC URL written to the registry stand-in's Internet Settings.
/// </summary>
[Collection(ProxyDevice.Collection)]
public class ProxyClientTests
{
    /// <summary>
    /// Key under which the registry files keep AutoConfigURL; RegistryValue matches key and value
    /// names ignoring case.
    /// </summary>
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    [Fact]
    public void TheProxyClientBuildRunsTheClientVerbAsTheProxyApplication()
    {
        // The child's XDG and registry variables all point inside runner.ConfigFolder, so ReadLog
        // finds the log there and the final File.Exists checks the same tree.
        using var runner = new ProgramRunner();
        // A fresh name keeps the UI channel "evsatix.ui.<name>" apart from any other client
        // running at the same time.
        var name = Guid.NewGuid().ToString("N");
        var startInfo = new System.Diagnostics.ProcessStartInfo(ProgramRunner.ProxyProgram, ["client", "-u", name])
        {
            RedirectStandardOutput = true,
            Environment =
            {
                ["XDG_CONFIG_HOME"] = runner.ConfigFolder, ["XDG_DATA_HOME"] = Path.Combine(runner.ConfigFolder, "data"),
                ["EVSATIX_REGISTRY_DIR"] = Path.Combine(runner.ConfigFolder, "registry")
            }
        };
        using var client = System.Diagnostics.Process.Start(startInfo)!;
        try
        {
            // The UI connection is closed before the wait for exit begins.
            using (var ui = new UiConnection("evsatix.ui." + name))
            {
                // "ready" is called first, and the currentState notification the client sends back
                // must be there by the time it returns.
                ui.Call("ready");
                Assert.NotNull(ui.LastNotification("currentState"));
                ui.Send("quit");
            }

            // An exit within 20 seconds with code 0 shows that "quit" ends the program normally.
            // The log checks then show the logic started and that log.log was never written.
            Assert.True(client.WaitForExit(20000));
            Assert.Equal(0, client.ExitCode);
            Assert.Contains("Business logic started", runner.ReadLog("lite"));
            Assert.False(File.Exists(Path.Combine(runner.ConfigFolder, "Evsatix", "Logs", "log.log")));
        }
        finally
        {
            if (!client.HasExited)
            {
                // Kill(true) ends the whole process tree, so a failed assertion never leaves the
                // client running.
                client.Kill(true);
            }
        }
    }

    [Fact]
    public void DeployedSitesComeUpThroughTheirGatewayAndLogoutRestoresTheProxySettings()
    {
        // The driver's WindowsProxyAutoConfig writes into this fresh folder for the rest of the
        // process. The previous value is restored in finally.
        var registry = Directory.CreateTempSubdirectory("evsatix-proxy-registry").FullName;
        var previousRegistry = Environment.GetEnvironmentVariable("EVSATIX_REGISTRY_DIR");
        Environment.SetEnvironmentVariable("EVSATIX_REGISTRY_DIR", registry);
        var ca = Certificates.CreateCa();
        // Port 0 lets the gateway take a free port. It is read right after Start because the
        // restarted gateway must listen on the same one, which Site(port) bakes into the config.
        var gateway = new GatewayServer(ca, "localhost", 0, ["10.88.0.0/16"]);
        gateway.Start();
        var port = gateway.Port;
        using var web = new WebServer();
        var driver = new ProxyVpnDriver(new WindowsProxyAutoConfig());
        try
        {
            var statuses = new BlockingCollection<Dictionary<string, SiteStatus>>();
            // Each event is copied into new SiteStatus objects, so later changes to the driver's
            // own objects cannot alter snapshots already queued.
            driver.OnSiteStatusChanged += (sites, _, _) =>
                statuses.Add(sites.Statuses.ToDictionary(s => s.Key, s => new SiteStatus
                    { Gateway = s.Value.Gateway, Status = s.Value.Status, Host = s.Value.Host, Ip = s.Value.Ip }));
            var messages = new BlockingCollection<(string Site, string Message)>();
            driver.OnControlChannelMessageReceived += (site, message) => messages.Add((site, message.ToString()!));

            // Connect comes before the first SynchronizeSiteConfig. OutOfSync being false
            // afterwards shows the config was taken.
            driver.Connect();
            driver.SynchronizeSiteConfig(new SiteConfig
            {
                Sites = [Site(port)],
                ClientCertificateP12 = Certificates.ClientP12(ca, "user-a"),
                CaCert = ca.ExportCertificatePem()
            });
            Assert.False(driver.OutOfSync);

            var up = WaitFor(statuses, s => s["site-a"].Status == "connected");
            Assert.Equal("gw-a", up["site-a"].Gateway);
            Assert.Equal("127.0.0.1", up["site-a"].Ip);
            // Single() requires exactly one client connection, and it must name the user the P12
            // was issued to.
            Assert.Contains("CN=user-a", gateway.Clients.Single());

            // The PAC URL is written to the user's Internet Settings; its script sends the site's
            // static route and the route the gateway sent to the local proxy.
            var pacUrl = WaitForValue(registry, "AutoConfigURL", url => url?.Contains("/sdp_proxy_pac_") == true);
            Assert.StartsWith("http://localhost:", pacUrl);
            var script = WaitForPac(pacUrl!, s => s.Contains("10.88.0.0"));
            Assert.Contains("isInNet(ip, \"10.77.0.0\", \"255.255.0.0\")", script);
            Assert.Contains("isInNet(ip, \"10.88.0.0\", \"255.255.0.0\")", script);

            // A request through the local proxy for an address the site routes reaches the HTTP
            // server behind the gateway inside the tunnel.
            var proxyPort = int.Parse(System.Text.RegularExpressions.Regex.Match(script, @"PROXY localhost:(\d+)").Groups[1].Value);
            // WebServer.Address is in the site's routes as a /32, so the proxy sends this request
            // into the tunnel. The server echoes the method and path, which is why EndsWith checks
            // "GET /through-the-tunnel".
            var answer = Get(proxyPort, $"http://{WebServer.Address}:{web.Port}/through-the-tunnel");
            Assert.StartsWith("HTTP/1.1 200", answer);
            Assert.EndsWith("GET /through-the-tunnel", answer);
            Assert.Contains($"{WebServer.Address}:{web.Port}", gateway.Carried);

            // The session's control channel reaches the gateway in 0x07 packets and gets its answer.
            driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract
            {
                Id = "staticid",
                SiteId = "site-a",
                Message = JsonDocument.Parse("""{"jsonrpc":"2.0","id":7,"method":"probe","params":{"claimsToken":"x"}}""")
            });
            Assert.True(messages.TryTake(out var reply, 10000));
            Assert.Equal("site-a", reply.Site);
            Assert.Equal(7, JsonNode.Parse(reply.Message)!["id"]!.GetValue<int>());
            Assert.Equal("probe", JsonNode.Parse(reply.Message)!["result"]!["method"]!.GetValue<string>());

            // A gateway restart takes the site down and the device connects it again.
            gateway.Dispose();
            WaitFor(statuses, s => s["site-a"].Status == "disconnected");
            gateway = new GatewayServer(ca, "localhost", port, []);
            gateway.Start();
            // The longer 20-second wait leaves room for the device's reconnect delay.
            WaitFor(statuses, s => s["site-a"].Status == "connected", 20000);

            // A renewed client certificate in an otherwise equal config reaches the gateway.
            var renewed = Certificates.ClientP12(ca, "user-b");
            // Only ClientCertificateP12 differs from the first config. A reconnect as user-b shows
            // that a changed certificate alone counts as a change.
            driver.SynchronizeSiteConfig(new SiteConfig
            {
                Sites = [Site(port)], ClientCertificateP12 = renewed, CaCert = ca.ExportCertificatePem()
            });
            WaitFor(statuses, s => s["site-a"].Status == "connected");
            // The `[var only]` pattern needs exactly one client, so the user-a connection must be
            // gone, not merely joined by user-b.
            var gatewayNow = gateway;
            Assert.True(SpinWait.SpinUntil(() => gatewayNow.Clients is [var only] && only.Contains("CN=user-b"), 5000));

            // Logout restores the proxy settings found at the start: no PAC URL, PAC flag off.
            driver.Dispose();
            Assert.Null(RegistryValue(registry, InternetSettings, "AutoConfigURL"));
            // DefaultConnectionSettings is stored base64 in the "data" field. The test expects bit
            // 0x04 of byte 8 to be clear.
            var blob = Convert.FromBase64String(RegistryValue(registry, InternetSettings + @"\Connections",
                "DefaultConnectionSettings")!["data"]!.GetValue<string>());
            Assert.Equal(0, blob[8] & 0x04);
        }
        finally
        {
            // The driver goes before the gateway, and the environment variable is restored before
            // the folder it named is deleted.
            driver.Dispose();
            gateway.Dispose();
            Environment.SetEnvironmentVariable("EVSATIX_REGISTRY_DIR", previousRegistry);
            Directory.Delete(registry, true);
        }
    }

    private static Site Site(int port) =>
        new("site-a", "100.64.0.2", null, [new Gateway("gw-a", $"127.0.0.1:{port}", "tls", 1)], [], true,
            ["10.77.0.0/16", WebServer.Address + "/32"], [], null!);

    /// <summary>
    /// Takes status snapshots until one has site-a and meets the condition, consuming every
    /// snapshot it passes. Each take waits only for the time left until the one deadline. With a
    /// 10000 ms limit and 3 s already spent, for example, the next take waits at most 7000 ms.
    /// Math.Max keeps the wait from going negative.
    /// </summary>
    private static Dictionary<string, SiteStatus> WaitFor(BlockingCollection<Dictionary<string, SiteStatus>> statuses,
        Func<Dictionary<string, SiteStatus>, bool> condition, int timeoutMs = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (statuses.TryTake(out var next, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
        {
            if (next.ContainsKey("site-a") && condition(next))
            {
                return next;
            }
        }

        // Reached once a take times out, or the collection is empty when the deadline passes.
        throw new TimeoutException("The site status did not come.");
    }

    /// <summary>
    /// A GET through the HTTP proxy on this host's port; the whole answer.
    /// </summary>
    private static string Get(int proxyPort, string url)
    {
        using var client = new TcpClient("127.0.0.1", proxyPort);
        var stream = client.GetStream();
        stream.Write(Encoding.ASCII.GetBytes($"GET {url} HTTP/1.1\r\nHost: {new Uri(url).Authority}\r\nConnection: close\r\n\r\n"));
        stream.ReadTimeout = 10000;
        using var reader = new StreamReader(stream, Encoding.ASCII);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Reads the CurrentUser.json hive. A missing file counts as an empty hive. When no key or
    /// value name matches, FirstOrDefault yields a pair whose Value is null, so the result is null
    /// rather than an exception.
    /// </summary>
    private static JsonNode? RegistryValue(string registry, string key, string name)
    {
        var file = Path.Combine(registry, "CurrentUser.json");
        var hive = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
        var values = hive.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        return values?.AsObject().FirstOrDefault(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms intervals, about 10 seconds. The condition sees null until
    /// the value's "data" field is written.
    /// </summary>
    private static string? WaitForValue(string registry, string name, Func<string?, bool> condition)
    {
        for (var i = 0; i < 100; i++)
        {
            var value = RegistryValue(registry, InternetSettings, name)?["data"]?.GetValue<string>();
            if (condition(value))
            {
                return value;
            }

            Thread.Sleep(100);
        }

        throw new TimeoutException($"{name} was not written.");
    }

    /// <summary>
    /// Polls like WaitForValue, 100 tries 100 ms apart. Unlike it, this returns the last script
    /// instead of throwing, so the callers' Contains assertions show what the script held. A failed
    /// request surfaces from .Result as an exception.
    /// </summary>
    internal static string WaitForPac(string url, Func<string, bool> condition)
    {
        using var http = new HttpClient();
        var script = "";
        for (var i = 0; i < 100; i++)
        {
            script = http.GetStringAsync(url).Result;
            if (condition(script))
            {
                return script;
            }

            Thread.Sleep(100);
        }

        return script;
    }
}

/// <summary>
/// The rules the proxy device rests on: which gateway a site connects to, how the gateway's control
/// packets are read (routes, fragments, application health) and how DNS search domains are read.
/// </summary>
[Collection(ProxyDevice.Collection)]
public class ProxyDeviceRuleTests
{
    [Fact]
    public void TheGatewayChosenIsOneThatDidNotFailRecentlyAndHasTheFewestUnhealthyApps()
    {
        // Every gateway here points at a closed port, so Connect fails. The gateway it tried gets
        // a fresh DeadAt, and that is how the test sees which one was chosen.
        using var device = new ProxyDevice();
        var closed = ClosedPort();

        // A gateway that failed in the last 30 seconds is passed over.
        var failed = Gateway("failed", closed, deadAt: DateTime.Now.AddSeconds(-5));
        var fresh = Gateway("fresh", closed);
        Connect(device, failed, fresh);
        Assert.NotEqual(DateTime.MinValue, fresh.DeadAt);
        Assert.True(DateTime.Now.Subtract(failed.DeadAt).TotalSeconds >= 4);

        // Health is reset on the chosen gateway only, so the one with more unhealthy apps keeps them.
        var unhealthy = Gateway("unhealthy", closed, unhealthyApps: 3);
        // healthy is tried and has its count reset, while unhealthy keeps its 3 unhealthy apps.
        var healthy = Gateway("healthy", closed, unhealthyApps: 1);
        Connect(device, unhealthy, healthy);
        Assert.NotEqual(DateTime.MinValue, healthy.DeadAt);
        Assert.Equal(3u, unhealthy.AppsUnhealthy);

        // When every gateway failed recently, the one that failed first is tried again.
        var first = Gateway("first", closed, deadAt: DateTime.Now.AddSeconds(-20));
        var later = Gateway("later", closed, deadAt: DateTime.Now.AddSeconds(-2));
        Connect(device, later, first);
        Assert.True(DateTime.Now.Subtract(first.DeadAt).TotalSeconds < 2);
        Assert.True(DateTime.Now.Subtract(later.DeadAt).TotalSeconds >= 1.5);
    }

    [Fact]
    public void ControlPacketsSetRoutesReassembleFragmentsAndTrackApplicationHealth()
    {
        using var device = new ProxyDevice();
        // The site is never connected. HandleControlPacket is called on it directly, with the last
        // argument true.
        var site = new VpnProxySite(new VpnSite
        {
            Name = "site-r", Ip4 = "100.64.0.9", EntitlementBasedRouting = true, Routes = ["10.1.0.0/16"],
            Gateways = [Gateway("a", 1), Gateway("b", 1)]
        }, device.Device);

        // Routes: routable ones of the site's family are kept once; loopback, link-local, a zero
        // prefix and IPv6 (the site has no IPv6 address) are skipped; a short record ends the list.
        var routes = ControlPacket.RoutesPayload(["10.2.0.0/16", "10.2.0.0/16", "127.0.0.0/8", "169.254.0.0/16",
            "10.3.0.0/0", "fd00::/64", "10.4.4.0/24"]);
        // The three extra bytes 4, 24, 10 form the short record. The length passed counts the
        // header plus the payload including them, so the packet passes the length check.
        site.HandleControlPacket(Packet(ControlPacket.Routes, [.. routes, 4, 24, 10]), HeaderAnd(routes.Length + 3), true);
        Assert.Equal(["10.2.0.0/16", "10.4.4.0/24"], site.DynamicRoutes);

        // A packet whose length field does not match is dropped; ROUTES with zlib packing is read.
        var packed = Zlib(ControlPacket.RoutesPayload(["10.5.0.0/16"])[1..]);
        // The real payload is packed.Length + 1 bytes because of the Zlib byte. A length of header
        // plus packed.Length is one short, so the packet is dropped and the routes stay as they
        // were.
        site.HandleControlPacket(Packet(ControlPacket.Routes, [ControlPacket.Zlib, .. packed]), HeaderAnd(packed.Length), true);
        Assert.Equal(["10.2.0.0/16", "10.4.4.0/24"], site.DynamicRoutes);
        var zlibRoutes = Packet(ControlPacket.Routes, [ControlPacket.Zlib, .. packed]);
        // With the true length, the unpacked list replaces the earlier routes entirely.
        site.HandleControlPacket(zlibRoutes, zlibRoutes.Length, true);
        Assert.Equal(["10.5.0.0/16"], site.DynamicRoutes);

        // Fragments: a JSON-RPC message split in three arrives whole, once the last one is in.
        var received = new List<string>();
        device.Device.OnControlChannelMessageReceived += (_, message) => received.Add(message.ToString()!);
        var json = Encoding.UTF8.GetBytes("""{"jsonrpc":"2.0","method":"display-message","params":{"text":"fragmented"}}""");
        var parts = new[] { json[..20], json[20..50], json[50..] };
        // Each fragment carries the JsonRpc and Uncompressed bytes, then a big-endian four-byte
        // count of the bytes still to come. For a message of N bytes split 20, 30 and N-50, the
        // counts are N-20, N-50 and 0. received is checked empty before each fragment, so nothing
        // may be delivered before the count reaches 0.
        for (var i = 0; i < parts.Length; i++)
        {
            var remaining = (uint)parts.Skip(i + 1).Sum(p => p.Length);
            byte[] payload = [ControlPacket.JsonRpc, ControlPacket.Uncompressed, (byte)(remaining >> 24), (byte)(remaining >> 16),
                (byte)(remaining >> 8), (byte)remaining, .. parts[i]];
            Assert.Empty(received);
            var fragment = Packet(ControlPacket.Fragment, payload);
            site.HandleControlPacket(fragment, fragment.Length, true);
        }

        Assert.Equal("fragmented", JsonNode.Parse(Assert.Single(received))!["params"]!["text"]!.GetValue<string>());

        // A fragment out of sequence drops the partial message.
        received.Clear();
        // start announces 10 more bytes, but the next fragment carries json[20..] with a count of
        // 0. The sizes disagree, and nothing may be delivered.
        var start = Packet(ControlPacket.Fragment, [ControlPacket.JsonRpc, 0, 0, 0, 0, 10, .. json[..20]]);
        var wrong = Packet(ControlPacket.Fragment, [ControlPacket.JsonRpc, 0, 0, 0, 0, 0, .. json[20..]]);
        site.HandleControlPacket(start, start.Length, true);
        site.HandleControlPacket(wrong, wrong.Length, true);
        Assert.Empty(received);

        // Application health: only a 9-byte payload counts, and it is kept on the current gateway.
        var port = ClosedPort();
        // Both gateways sit on a closed port, h1 with weight 1 and h2 with weight 0. Connect
        // fails, but the gateway it tried gets a DeadAt, which identifies current. The empty
        // string is passed as the CA.
        var health = new VpnProxySite(new VpnSite
        {
            Name = "site-h", Ip4 = "100.64.0.10", Gateways = [Gateway("h1", port, weight: 1), Gateway("h2", port, weight: 0)]
        }, device.Device);
        health.Connect(Credentials.Value.P12, "");
        var current = health.Gateways.Single(g => g.DeadAt != DateTime.MinValue);
        var other = health.Gateways.Single(g => g != current);
        other.DeadAt = DateTime.Now.AddSeconds(-10);
        // An eight-byte payload, one short of nine, must leave current's counts at zero.
        var bad = Packet(ControlPacket.AppHealth, ControlPacket.AppHealthPayload(5, 2)[..8]);
        health.HandleControlPacket(bad, bad.Length, true);
        Assert.Equal(0u, current.AppsUnhealthy);
        var good = Packet(ControlPacket.AppHealth, ControlPacket.AppHealthPayload(5, 2));
        health.HandleControlPacket(good, good.Length, true);
        Assert.Equal((5u, 2u), (current.AppsTotal, current.AppsUnhealthy));
        // Another gateway with fewer unhealthy apps that has not failed for two minutes is healthier.
        Assert.True(health.CheckAppHealth());
        other.DeadAt = DateTime.Now.AddMinutes(-3);
        Assert.False(health.CheckAppHealth());
    }

    [Fact]
    public void SearchDomainsWithTheirDnsServersGoToTheProxy()
    {
        // A search domain of the form dns.server.<address>.<domain> is expected to put <domain>
        // into the script. The test expects nothing for entries ending in "default" or "nxdomain",
        // or for entries with no domain after the address, whether IPv4 or IPv6. A plain domain
        // such as corp.example is kept.
        var ca = Certificates.CreateCa();
        using var gateway = new GatewayServer(ca, "localhost", 0, []);
        gateway.Start();
        using var device = new ProxyDevice();
        var deployment = new VpnDeployment
        {
            Sites = [new VpnSite { Name = "site-d", Ip4 = "100.64.0.3", Gateways = [Gateway("gw", gateway.Port)] }],
            SearchDomains =
            [
                "corp.example", "dns.server.10.0.0.53.lab.example", "dns.server.10.0.0.54.default",
                "dns.server.10.0.0.55.nxdomain", "dns.server.10.0.0.56", "dns.server.fd00::53.v6.example",
                "dns.server.fd00::54"
            ]
        };
        device.Device.Deploy(Shared.Utility.Json.Serializer.ToJson(deployment), Certificates.ClientP12(ca, "u"),
            ca.ExportCertificatePem());

        // The script is polled until the last IPv6 entry's domain appears, so the absence checks
        // run against a complete script.
        var url = device.AutoConfig.WaitForPacUrl();
        var script = ProxyClientTests.WaitForPac(url, s => s.Contains("v6.example"));
        Assert.Contains("dnsDomainIs(host, \".corp.example\")", script);
        Assert.Contains("dnsDomainIs(host, \".lab.example\")", script);
        Assert.Contains("dnsDomainIs(host, \".v6.example\")", script);
        Assert.DoesNotContain("\".default\"", script);
        Assert.DoesNotContain("nxdomain", script);
        Assert.DoesNotContain("10.0.0.56", script);
        Assert.DoesNotContain("fd00::54", script);
        device.Device.Logout();
    }

    [Fact]
    public void AStaticRouteStaysWhenTheGatewayNoLongerSendsIt()
    {
        var ca = Certificates.CreateCa();
        using var gateway = new GatewayServer(ca, "localhost", 0, ["10.77.0.0/16"]);
        gateway.Start();
        using var device = new ProxyDevice();
        device.Device.Deploy(Deployment(["10.77.0.0/16"], ("site-s", gateway.Port)), Certificates.ClientP12(ca, "u"), ca.ExportCertificatePem());

        var url = device.AutoConfig.WaitForPacUrl();
        gateway.SendRoutes(["10.2.0.0/16"]);
        Assert.Contains("10.77.0.0", ProxyClientTests.WaitForPac(url, s => s.Contains("10.2.0.0")));
        device.Device.Logout();
    }

    [Fact]
    public void ASiteConnectedAfterALogoutOrARestartIsClosedAgain()
    {
        var ca = Certificates.CreateCa();
        using var gateway = new GatewayServer(ca, "localhost", 0, []);
        gateway.Start();
        using var device = new ProxyDevice();
        var (p12, caPem) = (Certificates.ClientP12(ca, "u"), ca.ExportCertificatePem());

        // The gateway is reached through a relay that holds the connection until it is let go.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var relayPort = ((IPEndPoint)relay.LocalEndpoint).Port;
        var held = new SemaphoreSlim(0);
        var release = new SemaphoreSlim(0);
        // Accepts one connection and signals held. It then waits for release before dialling the
        // gateway and copies both ways until either direction ends, so the relay finishes only
        // when one side closes.
        async Task Relay()
        {
            using var inbound = await relay.AcceptTcpClientAsync();
            held.Release();
            await release.WaitAsync();
            using var outbound = new TcpClient("127.0.0.1", gateway.Port);
            await Task.WhenAny(inbound.GetStream().CopyToAsync(outbound.GetStream()), outbound.GetStream().CopyToAsync(inbound.GetStream()));
        }

        // A logout while the site connects.
        var relayed = Relay();
        // Deploy runs on its own task because it blocks while site-l connects through the held
        // relay. The logout happens while the connection is held. After release, both Deploy and
        // the relay must finish, so the connection made after the logout is closed.
        var deploying = Task.Run(() => device.Device.Deploy(Deployment([], ("site-l", relayPort)), p12, caPem));
        Assert.True(held.Wait(10000));
        device.Device.Logout();
        release.Release();
        Assert.True(deploying.Wait(10000));
        Assert.True(relayed.Wait(10000));

        // A restart while a site of the earlier run connects.
        relayed = Relay();
        // site-d connects directly and site-r through the relay. Restart happens while site-r is
        // held, and the 2-second pause lets the restart settle before release. The relay ending
        // shows the late connection from the earlier run was closed.
        device.Device.Deploy(Deployment([], ("site-d", gateway.Port), ("site-r", relayPort)), p12, caPem);
        Assert.True(held.Wait(10000));
        device.Device.Restart();
        Thread.Sleep(2000);
        release.Release();
        Assert.True(relayed.Wait(10000));
        relay.Stop();
        device.Device.Logout();
    }

    private static string Deployment(List<string> routes, params (string Name, int Port)[] sites) =>
        Shared.Utility.Json.Serializer.ToJson(new VpnDeployment
        {
            Sites = [.. sites.Select(site => new VpnSite { Name = site.Name, Ip4 = "100.64.0.5", EntitlementBasedRouting = true,
                Routes = routes, Gateways = [Gateway("gw", site.Port)] })]
        });

    /// <summary>
    /// Created on first use and shared by Connect and the health check, which avoids issuing RSA
    /// keys for every call.
    /// </summary>
    private static readonly Lazy<(string P12, string Ca)> Credentials = new(() =>
    {
        var ca = Certificates.CreateCa();
        return (Certificates.ClientP12(ca, "u"), ca.ExportCertificatePem());
    });

    private static void Connect(ProxyDevice device, params VpnGateway[] gateways)
    {
        var site = new VpnProxySite(new VpnSite { Name = "site-g", Ip4 = "100.64.0.4", Gateways = [.. gateways] }, device.Device);
        // Every gateway these tests pass is unreachable, so the result must be ConnectionFailed.
        Assert.Equal(VpnErrorCode.ConnectionFailed, site.Connect(Credentials.Value.P12, Credentials.Value.Ca));
    }

    /// <summary>
    /// A DeadAt of DateTime.MinValue means never failed. The tests compare against it to tell which
    /// gateway was tried.
    /// </summary>
    private static VpnGateway Gateway(string id, int port, int weight = 1, uint unhealthyApps = 0,
        DateTime? deadAt = null) => new()
    {
        Id = id, Hostname = "127.0.0.1", Port = port, Protocol = "tls", Weight = weight,
        AppsUnhealthy = unhealthyApps, DeadAt = deadAt ?? DateTime.MinValue
    };

    private static int ClosedPort()
    {
        // Binding to port 0 and stopping at once yields a port with nothing listening, so connects
        // to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static byte[] Packet(byte subtype, byte[] payload) => ControlPacket.Make(subtype, payload);

    private static int HeaderAnd(int payloadLength) => ControlPacket.HeaderSize + payloadLength;

    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        // leaveOpen is true so output stays readable after the ZLibStream is disposed. Disposing
        // it flushes the final block before ToArray.
        using (var zlib = new System.IO.Compression.ZLibStream(output, System.IO.Compression.CompressionLevel.Optimal, true))
        {
            zlib.Write(data);
        }

        return output.ToArray();
    }
}

/// <summary>
/// The proxy device keeps the system's proxy settings in static fields, and the driver's test
/// points the registry stand-in of this process at a folder of its own: the tests using them run
/// alone, after the others.
/// </summary>
[CollectionDefinition(ProxyDevice.Collection, DisableParallelization = true)]
public class ProxyDeviceCollection
{
}

/// <summary>
/// A proxy device on ports of its own, with proxy settings that only record what is written.
/// </summary>
internal sealed class ProxyDevice : IDisposable
{
    /// <summary>
    /// One name shared by both test classes and the collection definition, so they run in a single
    /// non-parallel collection.
    /// </summary>
    public const string Collection = "proxy device";

    public ProxyDevice()
    {
        // The AutoConfig property initializer runs before this constructor body, so the device
        // receives the recorder rather than null.
        Device = new ProxyVpnDevice(AutoConfig, "localhost", 3461, 3471, 5);
    }

    public RecordingProxyAutoConfig AutoConfig { get; } = new();

    public ProxyVpnDevice Device { get; }

    /// <summary>
    /// Stopping the device releases its ports for the next test in the collection.
    /// </summary>
    public void Dispose() => Device.Stop();
}

internal sealed class RecordingProxyAutoConfig : IProxyAutoConfig
{
    /// <summary>
    /// Holds every config the device writes, in order. WaitForPacUrl consumes them.
    /// </summary>
    private readonly BlockingCollection<OsProxyConfig> _written = new();

    /// <summary>
    /// Always hands the device an empty config, so there are no earlier settings to keep.
    /// </summary>
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config) => _written.Add(config);

    /// <summary>
    /// Skips written configs whose URL lacks the PAC path. Each take waits up to 10 seconds, so the
    /// timeout comes only after 10 seconds with no write at all.
    /// </summary>
    public string WaitForPacUrl()
    {
        while (_written.TryTake(out var config, 10000))
        {
            if (config.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                return config.AutoConfigUrl;
            }
        }

        throw new TimeoutException("No PAC URL was written.");
    }
}

/// <summary>
/// An HTTP server on an address of its own that answers each request with its request line.
/// </summary>
internal sealed class WebServer : IDisposable
{
    public const string Address = "127.0.0.2";

    private readonly TcpListener _listener = new(IPAddress.Parse(Address), 0);

    public WebServer()
    {
        _listener.Start();
        // The accept loop runs until Dispose stops the listener, which makes the pending accept
        // throw and ends the task. Connections are served one at a time.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // Only the request line is read. Its first two words become the body, so "GET
                // /through-the-tunnel HTTP/1.1" yields "GET /through-the-tunnel".
                var line = new StreamReader(stream, Encoding.ASCII).ReadLine() ?? "";
                var body = Encoding.ASCII.GetBytes(string.Join(' ', line.Split(' ').Take(2)));
                // Content-Length and Connection: close let the proxy and the client's ReadToEnd
                // see where the answer ends.
                stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                stream.Write(body);
            }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose() => _listener.Stop();
}

internal static class Certificates
{
    public static X509Certificate2 CreateCa()
    {
        // Builds a self-signed CA valid from a day back to a day ahead, marked as a CA with key
        // usages for signing certificates and CRLs.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Evsatix test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The certificate is round-tripped through PKCS#12, so the returned one holds its own copy
        // of the key after key and ca are disposed.
        return X509CertificateLoader.LoadPkcs12(ca.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// A client certificate with its key, issued by the CA, as base64 PKCS#12.
    /// </summary>
    public static string ClientP12(X509Certificate2 ca, string user)
    {
        // Issues a certificate for CN=<user> under the CA, with the listed extended key usage, a
        // random eight-byte serial, and validity from one hour back to twelve hours ahead.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={user}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12),
            RandomNumberGenerator.GetBytes(8));
        // CopyWithPrivateKey attaches the key, so the PKCS#12 export carries it with the
        // certificate.
        using var withKey = issued.CopyWithPrivateKey(key);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}
