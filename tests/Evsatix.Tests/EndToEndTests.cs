using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evsatix.Stubs.Gateway;

namespace Evsatix.Tests;

/// <summary>
/// The headless service from the program's start, configured with the configurator, signing in at
/// the controller stand-in and connecting its sites through the VPN driver stand-in; both the
/// service and the driver keep their pipes in the test's own folder.
/// </summary>
public class HeadlessEndToEndTests
{
    [Fact]
    public async Task TheConfiguredServiceSignsInConnectsItsSitesAndResetLogsOut()
    {
        using var runner = new ProgramRunner();
        // The same environment goes to the service and to every configurator run, so both resolve
        // the same TMPDIR.
        var environment = new Dictionary<string, string> { ["TMPDIR"] = runner.ConfigFolder };
        // Declared before the service, so the `await using` disposes the controller only after the
        // finally block and the service's disposal.
        await using var controller = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "controller"), ControllerStandIn.BobAtTheOffice);
        var driver = new VpnDriverStandIn(runner.ConfigFolder);
        var printed = driver.Printed;
        using var service = runner.Start(environment, "headless");
        (int ExitCode, string Output) Configurator(params string[] args) => runner.Run(environment, ["configurator", .. args]);
        try
        {
            // A wrong password: the sign-in's error, 78.
            Assert.Equal(0, Configurator("set", "-o", controller.ProfileUrl("local"), "-u", "bob", "-p", "wrong").ExitCode);
            // set returns 0 even with the wrong password; the failure shows only later in get -s.
            // The status is therefore polled until the exit code is 78.
            var status = Wait.Eventually(() => Configurator("get", "-s"), result => result.ExitCode == 78);
            Assert.Contains("- Login failed.", status.Output);

            // No -o here: the test relies on the profile link from the first set staying in place.
            Assert.Equal(0, Configurator("set", "-u", "bob", "-p", "bob-password").ExitCode);
            status = Wait.Eventually(() => Configurator("get", "-s"), result => result.Output.Contains("ConnectedAll"));
            Assert.Equal(0, status.ExitCode);
            var details = Configurator("get", "-d");
            Assert.Equal(0, details.ExitCode);
            // The expected lines are joined with Environment.NewLine, so they must appear in this
            // order with nothing between them.
            Assert.Contains(string.Join(Environment.NewLine, "[  SITE: OFFICE  ]", "- Connected: True", "- Gateway: office-gw1",
                "- Entitlements: office"), details.Output);
            // Deployed once: the service's periodic setup pass selects the profile it made only once.
            Assert.Equal(["deploy office"], printed.Where(line => line.Contains("deploy")));
            Assert.Single(Regex.Matches(runner.ReadLog("service"), "Selecting profile"));

            Assert.Equal(0, Configurator("reset", "-c").ExitCode);
            // printed.Contains compares whole elements, so this waits for a line that is exactly
            // "undeploy".
            Wait.Until(() => printed.Contains("undeploy"), "the undeploy");
            Assert.Contains("- No profile link is configured.", Configurator("get", "-c").Output);
            Assert.Contains("Idle", Configurator("get", "-s").Output);
        }
        finally
        {
            // Runs even after a failed assertion. The service is terminated before the driver is
            // disposed.
            ProgramRunner.Terminate(service);
            driver.Dispose();
        }
    }

    [Fact]
    public async Task TheServiceSignsInWithTheStoredCertificateAlsoAfterARestart()
    {
        using var runner = new ProgramRunner();
        // HOME the test's own: the service's certificate store lives under it.
        var environment = new Dictionary<string, string> { ["TMPDIR"] = runner.ConfigFolder, ["HOME"] = runner.ConfigFolder };
        // Only the certificate provider is configured, and the user has no password.
        await using var controller = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "controller"), new
        {
            apiVersions = new[] { 1 },
            identityProviders = new object[] { new { id = "33333333-3333-3333-3333-333333333333", name = "smartcard", type = "certificate" } },
            users = new object[] { new { username = "carla", provider = "smartcard", sites = new[] { "office" } } },
            sites = new object[] { new { name = "office", id = "44444444-4444-4444-4444-444444444444", gateways = new[] { new { name = "office-gw1", host = "127.0.0.1", vpnProtocol = "dtls", weight = 100 } } } },
        });
        var pfx = Path.Combine(runner.ConfigFolder, "carla.pfx");
        // Loaded Exportable so that Export can write the certificate with its key. The re-export
        // protects it with the password the configurator later receives through -b.
        using (var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(controller.StateFolder, "carla.pfx"), null, X509KeyStorageFlags.Exportable))
        {
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pkcs12, "carla-password"));
        }

        var driver = new VpnDriverStandIn(runner.ConfigFolder);
        // Not a using declaration, because the variable is replaced at the restart; the finally
        // block disposes whichever service is current.
        var service = runner.Start(environment, "headless");
        (int ExitCode, string Output) Configurator(params string[] args) => runner.Run(environment, ["configurator", .. args]);
        try
        {
            // No certificate yet: the sign-in fails, and reset -c leaves no stale error.
            Assert.Equal(0, Configurator("set", "-o", controller.ProfileUrl("smartcard")).ExitCode);
            Assert.Contains("- Login with the certificate failed.", Wait.Eventually(() => Configurator("get", "-s"), result => result.ExitCode == 78).Output);
            Assert.Equal(0, Configurator("reset", "-c").ExitCode);
            Assert.DoesNotContain("Login with the certificate failed.", Configurator("get", "-s").Output);

            // With a wrong -b password the configurator reports that the file could not be opened.
            // Only the output is checked, not the exit code.
            Assert.Contains("could not be opened", Configurator("set", "-a", pfx, "-b", "wrong").Output);
            // The profile link is given again because reset -c removed it.
            Assert.Equal(0, Configurator("set", "-o", controller.ProfileUrl("smartcard"), "-a", pfx, "-b", "carla-password").ExitCode);
            Wait.Until(() => Configurator("get", "-s").Output.Contains("ConnectedAll"), "the certificate's sign-in");
            Assert.Contains("[  SITE: OFFICE  ]", Configurator("get", "-d").Output);

            // The first service is terminated and disposed before the new one starts, so two
            // services never run at once.
            ProgramRunner.Terminate(service);
            service.Dispose();
            service = runner.Start(environment, "headless");
            Wait.Until(() => Configurator("get", "-s").Output.Contains("ConnectedAll"), "the sign-in after the restart");
            // One deploy per service run. The second run signs in again without any new set, using
            // what the first run stored.
            Assert.Equal(2, driver.Printed.Count(line => line == "deploy office"));
        }
        finally
        {
            // Here service is whichever instance is current: the restarted one if the test got
            // that far, otherwise the original.
            ProgramRunner.Terminate(service);
            service.Dispose();
            driver.Dispose();
        }
    }
}

/// <summary>
/// The proxy-client build from the program's start: a login at the controller stand-in brings the
/// site up through the gateway stand-in, which trusts the controller's CA; a request through the
/// local proxy reaches the HTTP server behind the gateway, and logout restores the proxy settings.
/// </summary>
[Collection(ProxyDevice.Collection)]
public class ProxyClientEndToEndTests
{
    [Fact]
    public async Task ALoginBringsTheSiteUpThroughTheGatewayAndItsProxyAndLogoutRestoresTheSettings()
    {
        using var runner = new ProgramRunner();
        // The controller names the gateway on a port free now; the gateway then takes the CA the
        // controller made.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        // Binding port 0 lets the system pick a free port. It is released again at once so the
        // gateway can bind it after the controller's data has named it.
        listener.Start();
        var gatewayPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var state = Path.Combine(runner.ConfigFolder, "controller");
        await using var controller = await ControllerStandIn.StartAsync(state, new
        {
            apiVersions = new[] { 1 },
            identityProviders = new object[] { new { id = "11111111-1111-1111-1111-111111111111", name = "local", type = "credentials" } },
            users = new object[] { new { username = "bob", password = "bob-password", provider = "local", sites = new[] { "office" } } },
            sites = new object[]
            {
                new
                {
                    // The site routes only the web server's address, as a single-host /32.
                    name = "office", id = "44444444-4444-4444-4444-444444444444", routes = new[] { WebServer.Address + "/32" },
                    gateways = new[] { new { name = "office-gw1", host = $"127.0.0.1:{gatewayPort}", vpnProtocol = "tls", weight = 100 } },
                },
            },
        });
        var ca = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(state, "ca.pfx"), null);
        // The gateway is built with the controller's CA, the name "localhost", the chosen port and
        // an empty collection, then started.
        using var gateway = new GatewayServer(ca, "localhost", gatewayPort, []);
        gateway.Start();
        using var web = new WebServer();
        var registry = Path.Combine(runner.ConfigFolder, "registry");
        // A unique name per run. It goes to the client as -u and into the UI connection's name.
        var name = "r3b-" + Guid.NewGuid().ToString("N");
        // Config, data, HOME and the registry folder all sit under the test's folder. PacUrl reads
        // the registry JSON the client writes there.
        var startInfo = new ProcessStartInfo(ProgramRunner.ProxyProgram, ["client", "-u", name])
        {
            RedirectStandardOutput = true,
            Environment =
            {
                ["XDG_CONFIG_HOME"] = runner.ConfigFolder, ["XDG_DATA_HOME"] = Path.Combine(runner.ConfigFolder, "data"),
                ["HOME"] = runner.ConfigFolder, ["EVSATIX_REGISTRY_DIR"] = registry
            }
        };
        using var client = Process.Start(startInfo)!;
        // Returns the AutoConfigURL string under the Internet Settings key of CurrentUser.json. It
        // returns null when the file, the key or the value is missing, and the test treats null as
        // the proxy settings restored.
        string? PacUrl()
        {
            var file = Path.Combine(registry, "CurrentUser.json");
            var settings = File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file))![@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"]
                : null;
            return settings?["AutoConfigURL"]?["data"]?.GetValue<string>();
        }

        try
        {
            using var ui = new UiConnection("evsatix.ui." + name);
            // "ready" is the first call on the connection; the profile URL is set after it.
            ui.Call("ready");
            ui.Call("setProvidedUrl", [controller.ProfileUrl("local")]);
            Wait.Until(() => ui.State()["pendingActions"]!.AsArray().Any(a => a!["type"]!.GetValue<string>() == "credentialsLogin"), "the login");
            ui.Call("loginCredentials", ["bob", "bob-password"]);
            Wait.Until(() => ui.State()["connectionStatus"]!.GetValue<string>() == "ConnectedAll", "the site up");
            // Single fails unless the gateway saw exactly one client, and that client's entry must
            // name CN=bob.
            Assert.Contains("CN=bob", gateway.Clients.Single());

            Wait.Until(() => PacUrl()?.Contains("/sdp_proxy_pac_") == true, "the PAC URL in the registry");
            // Waits until the script served at the PAC URL mentions the web server's address.
            var script = ProxyClientTests.WaitForPac(PacUrl()!, s => s.Contains(WebServer.Address));
            // Example: a script containing "PROXY localhost:3128" yields 3128. Without a match the
            // group is empty and int.Parse throws.
            var proxyPort = int.Parse(Regex.Match(script, @"PROXY localhost:(\d+)").Groups[1].Value);
            var pacPort = new Uri(PacUrl()!).Port;
            using (var connection = new TcpClient("127.0.0.1", proxyPort))
            {
                var url = $"http://{WebServer.Address}:{web.Port}/behind-the-gateway";
                // A proxy-style request with the absolute URL on the request line. "Connection:
                // close" makes the server end the stream, so ReadToEnd returns.
                connection.GetStream().Write(Encoding.ASCII.GetBytes($"GET {url} HTTP/1.1\r\nHost: {WebServer.Address}\r\nConnection: close\r\n\r\n"));
                // Ten seconds, so a stalled proxy fails the read instead of hanging the test.
                connection.GetStream().ReadTimeout = 10000;
                var answer = new StreamReader(connection.GetStream(), Encoding.ASCII).ReadToEnd();
                Assert.StartsWith("HTTP/1.1 200", answer);
                // The answer must end with the method and path the web server received.
                Assert.EndsWith("GET /behind-the-gateway", answer);
            }

            // The gateway must have carried a connection to the web server's address and port.
            Assert.Contains($"{WebServer.Address}:{web.Port}", gateway.Carried);

            // Logout is sent only after the client's log shows the gateway granted the session.
            Wait.Until(() => runner.ReadLog("lite").Contains("Session granted by 'office-gw1'."), "the gateway's session");
            ui.Call("logout", [""]);
            // Null here means the AutoConfigURL value, its key or the whole file is gone.
            Wait.Until(() => PacUrl() == null, "the proxy settings restored");

            // So does quitting while logged in, before the process ends.
            Wait.Until(() => ui.State()["pendingActions"]!.AsArray().Any(a => a!["type"]!.GetValue<string>() == "credentialsLogin"), "the login again");
            ui.Call("loginCredentials", ["bob", "bob-password"]);
            Wait.Until(() => PacUrl() != null, "the PAC URL again");
            // The first session's proxy and PAC listeners closed at its logout: the second login takes their ports.
            Assert.Equal(pacPort, new Uri(PacUrl()!).Port);
            Assert.Contains($"PROXY localhost:{proxyPort}", ProxyClientTests.WaitForPac(PacUrl()!, s => s.Contains(WebServer.Address)));
            // quit is sent without waiting for a reply. The process must then exit within 20
            // seconds and leave no PAC URL behind.
            ui.Send("quit");
            Assert.True(client.WaitForExit(20000));
            Assert.Null(PacUrl());
        }
        finally
        {
            // Reached with the client still running only when something failed before the quit;
            // its whole tree is killed then.
            if (!client.HasExited)
            {
                client.Kill(true);
            }
        }
    }
}
