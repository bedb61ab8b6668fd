/*
 * Exercises SitesLogic against VpnDriverStandIn on a private pipe, with in-memory fakes for the
 * controller's remedy handling and the control-channel transport. SitesLogic only advances when
 * ProcessAsync runs. DriverProcess therefore queues the driver's printed lines and waits for a
 * given prefix while calling a pump that runs one processing pass. The main test builds a
 * TokenProvider with two entitled sites. It then walks in sequence through deploy, sessions,
 * remedies via the ActionCenter, a token revocation, a driver restart, a gateway update, a channel
 * failure, a log upload and logout, each step relying on the state the last one left.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Evsatix.Tests;

/// <summary>
/// The sites of a session deployed through the VPN driver stand-in and kept up, the control
/// channels of their gateways, and the remedies the gateways ask for.
/// </summary>
public class VpnDriverTests
{
    /// <summary>
    /// The stand-in driver as a child process; its output lines are the events it saw.
    /// </summary>
    private sealed class DriverProcess : IDisposable
    {
        /// <summary>
        /// Filled by the driver's print callback and drained by WaitFor. Lines that do not match
        /// are consumed, not put back.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new();
        private readonly VpnDriverStandIn _driver;

        public DriverProcess(string pipeName)
        {
            _driver = new VpnDriverStandIn(pipeName: pipeName, printed: _lines.Add);
            // The constructor blocks until the driver reports listening, so a client can connect
            // as soon as it returns.
            WaitFor("listening");
        }

        public void Send(string command) => _driver.Send(command);

        /// <summary>
        /// The next line starting so, while the client logic keeps running.
        /// </summary>
        public string WaitFor(string start, Action? pump = null)
        {
            // Each round runs the pump once, then waits up to 50 ms for a line, so the logic keeps
            // moving while nothing is printed. After 15 seconds it gives up.
            var stopwatch = Stopwatch.StartNew();
            var seen = new List<string>();
            while (stopwatch.ElapsedMilliseconds < 15000)
            {
                pump?.Invoke();
                if (_lines.TryTake(out var line, 50))
                {
                    if (line.StartsWith(start, StringComparison.Ordinal)) return line;
                    // Skipped lines are kept only for the timeout message and are lost to later
                    // calls. Tests must therefore wait for events in the order the driver prints
                    // them.
                    seen.Add(line);
                }
            }

            throw new TimeoutException($"The driver never printed '{start}', only: {string.Join(" | ", seen)}");
        }

        public void Dispose() => _driver.Dispose();
    }

    /// <summary>
    /// The controller's answer to a second factor: a new claims token for the right code.
    /// </summary>
    private sealed class Controller(ITokenProvider tokenProvider, string code) : IRemedyActionHandler
    {
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            otpSeed = new NoSeed("code");
            return true;
        }

        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            // A wrong code throws ErrorMessageException, whose message the test expects to see on
            // the still-pending action.
            if (info.Otp != code)
            {
                throw new Shared.Client.Logic.Exceptions.ErrorMessageException("Invalid code.");
            }

            // On the right code the claims token is replaced. Its text takes the remedy's claim
            // suffix, so the next grant reads claims-mfa, and its id claims-2 is the one revoked
            // later.
            tokenProvider.ClaimsToken = new ClaimsToken { Token = "claims-" + info.RemedyProperties.ClaimSuffix, Info = new ClaimsTokenInfo { TokenId = "claims-2" } };
            return Task.CompletedTask;
        }

        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            // Every password request is refused with this message.
            errorMessage = new ErrorMessage("No password here.");
            return false;
        }
    }

    /// <summary>
    /// Each gateway's host is its name plus .example, over TLS. The token's AllocatedIpv4 is what
    /// the site status later reports as the site's IP.
    /// </summary>
    private static EntitlementToken Entitlement(string site, string ipv4, params (string Name, int Weight)[] gateways) => new()
    {
        Token = "entitlement-" + site,
        SiteInfo = new SiteInfo
        {
            Id = site + "-id",
            Name = site,
            ApiVersion = 1,
            Gateways = gateways.Select(g => new GatewayInfo { Name = g.Name, Host = g.Name + ".example", VpnProtocol = ConnectionHandshake.Tls, Weight = g.Weight }).ToList(),
        },
        TokenInfo = new TokenInfo { TokenId = "entitlement-id-" + site, AllocatedIpv4 = ipv4 },
    };

    /// <summary>
    /// The driver's side of the control channels in memory: what is sent, and who listens.
    /// </summary>
    private sealed class Communication : IVpnDriverControlChannelCommunication
    {
        public List<string> Sent { get; } = [];

        /// <summary>
        /// Sums the handlers on all three events, so zero shows that a disposed channel
        /// unsubscribed from each one.
        /// </summary>
        public int Listeners => (OnControlChannelMessageReceived?.GetInvocationList().Length ?? 0) +
            (OnControlChannelErrorReceived?.GetInvocationList().Length ?? 0) + (OnConnectionChanged?.GetInvocationList().Length ?? 0);

        public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;

        public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        public event ConnectionChangedDelegate? OnConnectionChanged;

        /// <summary>
        /// The cast means each message reaches the transport as a parsed JSON document. Its raw
        /// text is recorded after the site id and a space.
        /// </summary>
        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) =>
            Sent.Add(contract.SiteId + " " + ((System.Text.Json.JsonDocument)contract.Message!).RootElement.GetRawText());
    }

    [Fact]
    public void AControlChannelSendsEachCompleteLineAndLeavesTheDriverWhenDisposed()
    {
        var communication = new Communication();
        var channel = new VpnDriverControlChannelFactory(communication).Create("site-a");
        // The first write holds one complete line and half of another. Only the complete line is
        // sent, and the rest waits until the second write finishes it, giving ids 1, 2 and 3 in
        // order.
        channel.SendMessage("{\"id\":1}\n{\"id\":");
        channel.SendMessage("2}\n{\"id\":3}\n");
        Assert.Equal(["site-a {\"id\":1}", "site-a {\"id\":2}", "site-a {\"id\":3}"], communication.Sent);

        // Disposing must remove every handler the channel added to the communication.
        channel.Dispose();
        Assert.Equal(0, communication.Listeners);
    }

    [Fact]
    public void LoggedInSitesConnectThroughTheDriverAndTheirGatewaysAskForRemedies()
    {
        // A fresh pipe name per run keeps any other driver from answering this test.
        var pipeName = "evsatix.test.driver." + Guid.NewGuid().ToString("N");
        // site-a has gateways of weight 1 and 5 and site-b has one; only site-a lists an
        // entitlement, wiki.
        var tokens = new TokenProvider
        {
            ClaimsToken = new ClaimsToken { Token = "claims-1", Info = new ClaimsTokenInfo { TokenId = "claims-1" } },
            AuthorizationData = new AuthorizationData
            {
                Tokens = [Entitlement("site-a", "10.0.0.2", ("gw-a1", 1), ("gw-a2", 5)), Entitlement("site-b", "10.1.0.2", ("gw-b1", 1))],
                SiteEntitlements = [new SiteEntitlements { SiteName = "site-a", Entitlements = [new Entitlement { Name = "wiki" }] }],
            },
        };
        var certificates = SiteRulesTests.Certificates(tokens, SiteRulesTests.ClientCertificate(DateTimeOffset.Now.AddDays(30)));
        var sites = new SiteStatusProvider();
        // SitesLogic and the ActionCenter share this instance, which is how remedies raised by
        // gateways become actions the test can look up by id.
        var userActions = new UserActionLifeCycleLogic();
        var actionCenter = new ActionCenter(userActions);
        // Records the upload's id and hostname, and whether the zip file existed when the upload
        // was called.
        var uploaded = new BlockingCollection<(string Id, string Hostname, bool Zip)>();
        var logs = Directory.CreateTempSubdirectory("evsatix-test-logs-");
        // One file in the log folder gives the package something to pack.
        File.WriteAllText(Path.Combine(logs.FullName, "log.log"), "a line");

        var driver = new DriverProcess(pipeName);
        // Reaches the driver through the same pipe; the Controller treats 123456 as the only right
        // code.
        var sitesLogic = new SitesLogic(new PipeVpnDriver(new PipeClientFactory(pipeName, 1)), tokens, certificates, sites, userActions,
            new Controller(tokens, "123456"), () => new CredentialProvider("idp"), new LogPackageHandler(logs.FullName),
            (id, hostname, zip) =>
            {
                uploaded.Add((id, hostname, File.Exists(zip)));
                return Task.CompletedTask;
            }, "test");
        // One processing pass at the current time; WaitFor calls it between reads so the logic
        // advances while the test waits.
        void Pump() => sitesLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart()).Wait();

        try
        {
            // Both sites deployed and connected, site-a on its gateway of highest weight.
            Assert.Equal("deploy site-a,site-b", driver.WaitFor("deploy", Pump));
            // The two sessions may arrive in either order, so they are sorted before comparing.
            Assert.Equal(["session site-a granted for claims-1", "session site-b granted for claims-1"],
                new[] { driver.WaitFor("session", Pump), driver.WaitFor("session", Pump) }.Order());
            Assert.Equal("connected", sites.Sites!.Statuses["site-a"].Status);
            // gw-a2 has weight 5 against gw-a1's 1, so it is the gateway chosen first.
            Assert.Equal("gw-a2", sites.Sites.Statuses["site-a"].Gateway);
            Assert.Equal("10.1.0.2", sites.Sites.Statuses["site-b"].Ip);
            // site-b's entitlement list is empty but not null, since only site-a appears in
            // SiteEntitlements.
            Assert.Equal([("site-a", true, "gw-a2", "wiki"), ("site-b", true, "gw-b1", "")],
                sitesLogic.SiteDetails.Select(site => (site.Name, site.Connected, site.Gateway, string.Join(",", site.Entitlements!))));

            // A message shown and acknowledged.
            driver.Send("send site-a display-message {\"message\":\"Read this\",\"actionIdentifier\":\"msg-1\"}");
            // Waiting for the client's answer line ensures the action is registered before the
            // test looks it up.
            driver.WaitFor("answer site-a", Pump);
            var message = Assert.IsType<DisplayMessageAction>(actionCenter.GetUserActionFromId("msg-1"));
            Assert.Equal("Read this", message.Message);
            actionCenter.ProcessUserActionAsync(message).Wait();
            Assert.Null(actionCenter.GetUserActionFromId("msg-1"));

            // A second factor: a wrong code keeps it shown with the error, the right one brings a
            // new claims token that the gateways are asked with again.
            driver.Send("send site-b otp-authentication {\"message\":\"Code?\",\"actionIdentifier\":\"otp-1\",\"claimSuffix\":\"mfa\",\"providerId\":\"" + Guid.NewGuid() + "\",\"name\":\"Authenticator\"}");
            driver.WaitFor("answer site-b", Pump);
            var otp = Assert.IsType<RemedyOtpAction>(actionCenter.GetUserActionFromId("otp-1"));
            otp.Pin = "000000";
            // The wrong pin leaves the action registered, carrying the thrown exception's message
            // as its error.
            actionCenter.ProcessUserActionAsync(otp).Wait();
            Assert.Equal("Invalid code.", actionCenter.GetUserActionFromId("otp-1").ErrorMessage.Message);
            otp.Pin = "123456";
            actionCenter.ProcessUserActionAsync(otp).Wait();
            Assert.Null(actionCenter.GetUserActionFromId("otp-1"));
            // The replaced token reaches site-b's gateway as a fresh grant for claims-mfa.
            driver.WaitFor("session site-b granted for claims-mfa", Pump);

            // A reason goes back to the gateway that asked.
            driver.Send("send site-a reason {\"message\":\"Why?\",\"actionIdentifier\":\"why-1\",\"claimSuffix\":\"reason\",\"providerId\":\"\"}");
            driver.WaitFor("answer site-a", Pump);
            var reason = Assert.IsType<ReasonAction>(actionCenter.GetUserActionFromId("why-1"));
            reason.Reason = "Maintenance";
            actionCenter.ProcessUserActionAsync(reason).Wait();
            Assert.Equal("reason site-a why-1 Maintenance", driver.WaitFor("reason", Pump));
            Assert.Null(actionCenter.GetUserActionFromId("why-1"));

            // A token revocation reaches the session's token provider.
            (string Id, int TimeLeft)? revoked = null;
            // Records what the provider reports. claims-2 is the id the Controller gave the new
            // claims token.
            tokens.OnTokenIdUpdated += (id, timeLeft) => revoked = (id, timeLeft);
            driver.Send("notify site-a token-revocation {\"id\":\"claims-2\",\"reason\":\"admin\",\"timeLeft\":0}");
            // After the driver confirms the notification, pumping continues for up to five seconds
            // until the provider raises the event.
            driver.WaitFor("notify site-a", () =>
            {
                Pump();
            });
            var stopwatch = Stopwatch.StartNew();
            while (revoked == null && stopwatch.ElapsedMilliseconds < 5000) Pump();
            Assert.Equal(("claims-2", 0), revoked);

            // The driver stopped and started again gets the sites again.
            driver.Dispose();
            // Same pipe name, so the existing SitesLogic reconnects and deploys both sites again
            // with no new setup.
            driver = new DriverProcess(pipeName);
            Assert.Equal("deploy site-a,site-b", driver.WaitFor("deploy", Pump));
            driver.WaitFor("session site-a granted", Pump);

            // The gateway sends new gateways for a site: the sites are deployed again with them.
            driver.Send("notify site-b gateway-config-relay {\"gateways\":[{\"name\":\"gw-b7\",\"hostname\":\"gw-b7.example\",\"weight\":1}]}");
            // The relayed list replaces site-b's gateways, so after redeploying, the site reports
            // connected on gw-b7.
            Assert.Equal("status site-b connected gw-b7", driver.WaitFor("status site-b", Pump));

            // A control channel failing while its site is up moves the site to its next gateway.
            driver.Send("fail site-a");
            // The failed channel disconnects the current gateway, and a new session follows on the
            // remaining one, gw-a1.
            Assert.Equal("disconnect site-a gw-a2", driver.WaitFor("disconnect", Pump));
            driver.WaitFor("session site-a granted", Pump);
            Assert.Equal("gw-a1", sites.Sites!.Statuses["site-a"].Gateway);

            // The gateway asks for the logs: they are packed and uploaded.
            driver.Send("notify site-a send-logs {\"id\":\"logs-1\",\"hostname\":\"host-1\"}");
            // Nothing pumps while waiting here, so the upload must follow from the notification
            // alone. true means the zip existed when it was handed over.
            Assert.True(uploaded.TryTake(out var upload, 10000));
            Assert.Equal(("logs-1", "host-1", true), upload);

            // Logout takes the sites down.
            sitesLogic.Dispose();
            // Disposing SitesLogic acts as logout; no pump is passed because the logic is already
            // disposed.
            driver.WaitFor("undeploy");
        }
        finally
        {
            // Dispose runs again here after the in-test logout, so it must tolerate a second call.
            sitesLogic.Dispose();
            driver.Dispose();
            // Removes the temporary log folder together with its contents.
            logs.Delete(true);
        }
    }
}
