/*
 * Checks how a session's sites are built and kept: the site config made from entitlements and the
 * VPN certificate, how driver statuses are read, suspension on a trusted network, refused client
 * certificates, gateway control-channel sessions, renewals and remedies. DispatchProxy classes
 * answer interface calls by method name, and small handler classes answer as each test needs, so
 * real logic objects (token and certificate providers, site and gateway logic, the user-action
 * life cycle) run against answers the test fixes. Logic that works in passes is driven through
 * Until, which calls a Process method in a loop until a condition holds or ten seconds pass.
 * DeviceNetwork.Suffixes and CertificateSigner's key and certificate are static, so every test in
 * the process shares them.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic;
using Shared.Client.Logic.Components;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace Evsatix.Tests;

/// <summary>
/// The rules under the sites of a session: what is deployed, how the driver's statuses are read,
/// and how a gateway's control channel messages and answers are handled.
/// </summary>
public class SiteRulesTests
{
    /// <summary>
    /// Answers FetchClientCertificate with the text it holds and gives null for every other
    /// secure-storage call.
    /// </summary>
    public class CertificateStorage : DispatchProxy
    {
        /// <summary>
        /// Base64 PKCS#12 as ClientCertificate makes it; null means no certificate is stored.
        /// </summary>
        public string? Pkcs12;

        /// <summary>
        /// The match is on the method name alone, so every overload of that name gets the same
        /// answer.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == nameof(ISecureStorage.FetchClientCertificate) ? Pkcs12 : null;
    }

    /// <summary>
    /// The controller's answers to a renewal's second factor: "123" is right, "late" finds the
    /// first authentication expired.
    /// </summary>
    public class RenewalController : DispatchProxy
    {
        /// <summary>
        /// The code is the third argument of ValidateOnBoardingOtpAsync. "123" succeeds, "late"
        /// fails as an expired first login, and any other code fails with the "Invalid code."
        /// message that the renewal test expects to see on the action.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            nameof(IControllerApi.InitializeOnBoardingOtpSeed) => new NoSeed("code"),
            nameof(IControllerApi.ValidateOnBoardingOtpAsync) => (string)args![2]! switch
            {
                "123" => Task.FromResult(new PostAuthenticationResponse()),
                "late" => Task.FromException<PostAuthenticationResponse>(new OnBoardingLoginException()),
                _ => Task.FromException<PostAuthenticationResponse>(new ErrorMessageException("Invalid code.")),
            },
            _ => null,
        };
    }

    /// <summary>
    /// The device's DNS suffixes as the test sets them, and no network interfaces.
    /// </summary>
    public class DeviceNetwork : DispatchProxy
    {
        /// <summary>
        /// Static, so all proxy instances and tests share it. The trusted-network test adds a
        /// suffix and then clears it.
        /// </summary>
        public static readonly List<string> Suffixes = [];

        /// <summary>
        /// The suffixes come back as a new list on each call, so a later Clear by the test does not
        /// change a list the logic already holds.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            nameof(ISystemInformationProvider.GetFilteredNetworkInterfaces) => Enumerable.Empty<System.Net.NetworkInformation.NetworkInterface>(),
            nameof(ISystemInformationProvider.GetFilteredDnsSuffixes) => Suffixes.ToList(),
            _ => null,
        };
    }

    /// <summary>
    /// A web login that is done at once, with a new SAML token.
    /// </summary>
    private sealed class WebLogin(SamlProvider provider) : ProviderHandler
    {
        /// <summary>
        /// Holds the remedy flag of each renewal in call order. Its count also numbers the SAML
        /// tokens.
        /// </summary>
        public List<bool> Remedies { get; } = [];

        public override async Task RenewTokenAsync(Func<Task> onInput, Guid? liveAppInstance, bool remedy, bool autoLogin)
        {
            Remedies.Add(remedy);
            // The first renewal sets "saml-1" and the second "saml-2". The web-login test expects
            // the remedy to carry "saml-2" because a plain renewal ran first.
            provider.Token = "saml-" + Remedies.Count;
            // Calls onInput at once, so the login ends without any user input.
            await onInput();
        }
    }

    /// <summary>
    /// The controller takes a SAML token for a password remedy.
    /// </summary>
    private sealed class SamlController : IRemedyActionHandler
    {
        /// <summary>
        /// The SAML token of each ValidateEnterPassword call, in call order.
        /// </summary>
        public List<string?> SamlTokens { get; } = [];

        /// <summary>
        /// The signed data of each ValidateEnterPassword call, in the same order as SamlTokens.
        /// </summary>
        public List<SignedData?> Signed { get; } = [];

        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            // Always gives a FIDO2 seed and reports success, so an OTP remedy handled with this
            // controller wants a security key.
            otpSeed = new FIDO2Otp("challenge", false);
            return true;
        }

        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled) => throw new InvalidOperationException();

        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            SamlTokens.Add(info.SamlToken);
            Signed.Add(info.SignedData);
            // Every password answer is accepted, and the error message is left null with the true
            // result.
            errorMessage = null!;
            return true;
        }
    }

    /// <summary>
    /// A certificate whose key signs without a PIN.
    /// </summary>
    public class CertificateSigner : DispatchProxy
    {
        /// <summary>
        /// One 2048-bit key for all tests. The certificate below is issued for it, so its
        /// signatures verify against that certificate's public key.
        /// </summary>
        public static readonly RSA Key = RSA.Create(2048);
        /// <summary>
        /// Valid from a day before it is made until a day after, so it is current whenever a test
        /// runs.
        /// </summary>
        public static readonly X509Certificate2 Certificate =
            new CertificateRequest("CN=user", Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            switch (targetMethod?.Name)
            {
                case nameof(ISignableSecureCertificate.GetSmartCardProperties):
                    return new SmartCardProperties();
                case nameof(ISignableSecureCertificate.SignSecureCertificateData):
                    // The third argument comes back to the caller set to false, which matches the
                    // class summary's key that signs without a PIN.
                    args![2] = false;
                    // Signs the second argument with SHA-256 and PKCS#1 padding, the scheme the
                    // certificate test verifies with.
                    return Key.SignData((byte[])args[1]!, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                case nameof(ISignableSecureCertificate.FetchSecureCertificateDer):
                    // DER bytes of the same certificate. The test loads the certificate from the
                    // signed answer and checks the signature with its public key.
                    return Certificate.RawData;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A gateway's end of a control channel in memory: answers each request as the function says.
    /// </summary>
    private sealed class GatewayChannel(Func<JsonObject, JsonObject> answer) : ITextMessageCommunication
    {
        /// <summary>
        /// Replies wait here for ReadMessageAsync. The channel is unbounded, so a write inside
        /// SendMessage's lock never waits.
        /// </summary>
        private readonly Channel<string> _incoming = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Holds sent text not yet ended by a newline, because a request may come in pieces or
        /// several in one send.
        /// </summary>
        private string _buffer = "";

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                // Waits until a reply is queued.
                return await _incoming.Reader.ReadAsync();
            }
            catch (ChannelClosedException)
            {
                // Once Dispose has completed the writer and the queued replies are read, a read
                // fails as an IOException, the way a closed connection would.
                throw new IOException("closed");
            }
        }

        public void SendMessage(string message)
        {
            // The lock keeps the buffer and the order of replies consistent when sends come from
            // more than one thread.
            lock (this)
            {
                _buffer += message;
                int end;
                // Each newline ends one JSON-RPC request. For example, a send of "{a}\n{b" answers
                // {a} and keeps "{b" for a later send to complete.
                while ((end = _buffer.IndexOf('\n')) >= 0)
                {
                    var request = JsonNode.Parse(_buffer[..end])!.AsObject();
                    _buffer = _buffer[(end + 1)..];
                    var reply = answer(request);
                    // Every reply gets the JSON-RPC version and the request's id, whatever the
                    // answer function returned.
                    reply["jsonrpc"] = "2.0";
                    // The id is cloned because a JsonNode can belong to only one parent object.
                    reply["id"] = request["id"]!.DeepClone();
                    // Writing to an unbounded channel fails only after Dispose has completed it.
                    _incoming.Writer.TryWrite(reply.ToJsonString());
                }
            }
        }

        public Task SendMessageAsync(string message)
        {
            SendMessage(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Completing the writer makes reads fail once the queued replies are drained.
        /// </summary>
        public void Dispose() => _incoming.Writer.TryComplete();
    }

    /// <summary>
    /// Gives each site a new GatewayChannel that answers with the same function.
    /// </summary>
    private sealed class GatewayChannels(Func<JsonObject, JsonObject> answer) : ITextMessageCommunicationFactory
    {
        /// <summary>
        /// Counts the channels made. The gateway test waits for a second one after the site's link
        /// is lost.
        /// </summary>
        public int Opened;

        public ITextMessageCommunication Create(string siteId)
        {
            Opened++;
            return new GatewayChannel(answer);
        }
    }

    /// <summary>
    /// Builds an entitlement for one site with the token "entitlement-&lt;site&gt;", the id
    /// "&lt;site&gt;-id", fixed allocated addresses and one weight-1 gateway per tuple. For
    /// example, ("gw-1", Dtls) gives gateway gw-1 on host gw-1.example using DTLS.
    /// </summary>
    private static EntitlementToken Entitlement(string site, params (string Name, ConnectionHandshake Protocol)[] gateways) => new()
    {
        Token = "entitlement-" + site,
        SiteInfo = new SiteInfo
        {
            Id = site + "-id",
            Name = site,
            Gateways = gateways.Select(g => new GatewayInfo { Name = g.Name, Host = g.Name + ".example", VpnProtocol = g.Protocol, Weight = 1 }).ToList(),
        },
        TokenInfo = new TokenInfo { AllocatedIpv4 = "10.0.0.2", AllocatedIpv6 = "fd00::2" },
    };

    /// <summary>
    /// Returns a new self-signed certificate as base64 PKCS#12, valid for the thirty days that end
    /// at notAfter. A notAfter in the past gives an already expired certificate.
    /// </summary>
    internal static string ClientCertificate(DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(notAfter.AddDays(-30), notAfter);
        // The PKCS#12 export carries the private key, so the disposed key and certificate are not
        // needed after this.
        return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
    }

    /// <summary>
    /// Builds a certificate provider over proxy storage that holds pkcs12. With a certificate it
    /// loads it as the VPN certificate and asserts that this worked. With null it loads nothing.
    /// </summary>
    internal static CertificateProvider Certificates(TokenProvider tokens, string? pkcs12)
    {
        var storage = DispatchProxy.Create<ISecureStorage, CertificateStorage>();
        ((CertificateStorage)(object)storage).Pkcs12 = pkcs12;
        var certificates = new CertificateProvider(storage, tokens);
        // Sets a claims token only when none is set, so a token the test gave is kept.
        tokens.ClaimsToken ??= new ClaimsToken();
        if (pkcs12 != null)
        {
            Assert.True(certificates.RetrieveVpnCertificate(null!, storage, "vpn"));
        }

        return certificates;
    }

    /// <summary>
    /// Checks done before each pump, so a condition already true pumps nothing. Otherwise it pumps
    /// every 20 ms and fails the test after ten seconds.
    /// </summary>
    private static void Until(Func<bool> done, Action pump)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(stopwatch.ElapsedMilliseconds < 10000, "timed out");
            pump();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void TheSiteConfigHasASiteForEachEntitlementOnceTheVpnCertificateIsThere()
    {
        var tokens = new TokenProvider();
        var site = Entitlement("site-a", ("gw-1", ConnectionHandshake.Dtls), ("gw-2", ConnectionHandshake.Quic));
        site.SiteInfo.SpaKey = "key";
        site.SiteInfo.ExcludedRoutes = ["10.9.0.0/16"];
        var authorization = new AuthorizationData { Tokens = [site, Entitlement("site-b", ("gw-3", ConnectionHandshake.Tls))] };

        // Without a VPN certificate no site config is made.
        Assert.Null(SiteConfigFactory.Create(authorization, Certificates(tokens, null)));
        var certificates = Certificates(tokens, ClientCertificate(DateTimeOffset.Now.AddDays(1)));
        // Without entitlements no config is made either, even with a certificate.
        Assert.Null(SiteConfigFactory.Create(new AuthorizationData(), certificates));
        certificates.CaCertificate = "ca";

        var config = SiteConfigFactory.Create(authorization, certificates)!;
        Assert.Equal(["site-a", "site-b"], config.Sites.Select(s => s.Name));
        Assert.Equal(certificates.VpnCertificate, config.ClientCertificateP12);
        Assert.Equal("ca", config.CaCert);
        var first = config.Sites[0];
        // Each gateway's handshake becomes its lowercase protocol name.
        Assert.Equal(["dtls", "quic"], first.Gateways.Select(g => g.Protocol));
        Assert.Equal(("10.0.0.2", "fd00::2"), (first.AllocatedIpv4, first.AllocatedIpv6));
        Assert.Empty(first.Routes);
        // Excluded routes are copied from the site info, and no routes are added.
        Assert.Equal(["10.9.0.0/16"], first.ExcludedRoutes);
        // The SPA key's name falls back to the site id; a site without a key has neither.
        Assert.Equal(("site-a-id", "key"), (first.SpaConfigWithMode.Name, first.SpaConfigWithMode.Key));
        Assert.Null(config.Sites[1].SpaConfigWithMode.Key);
    }

    [Fact]
    public void DriverStatusesMapToSiteStatesAndLostSitesAreReported()
    {
        // Only "connected" and "connecting" map to their own states. Any other status text, or
        // none at all, reads as disconnected.
        Assert.Equal(SiteState.Connected, new SiteStatus { Status = "connected" }.SiteState);
        Assert.Equal(SiteState.Connecting, new SiteStatus { Status = "connecting" }.SiteState);
        Assert.Equal(SiteState.Disconnected, new SiteStatus { Status = "up" }.SiteState);
        Assert.Equal(SiteState.Disconnected, new SiteStatus().SiteState);

        var sites = new SiteStatusProvider();
        var lost = new List<string>();
        // The event is raised with a site's name when that site leaves the connected state.
        sites.OnVpndDisconnected += lost.Add;
        sites.Sites = new Sites(new() { ["a"] = new SiteStatus { Status = "connected" }, ["b"] = new SiteStatus { Status = "connected" } });
        // Only b changed away from connected, so only b is reported.
        sites.Sites = new Sites(new() { ["a"] = new SiteStatus { Status = "connected" }, ["b"] = new SiteStatus { Status = "connecting" } });
        Assert.Equal(["b"], lost);
        // Reports each site still connected, here a, and marks every site disconnected.
        sites.SetAllSitesDisconnected();
        Assert.Equal(["b", "a"], lost);
        Assert.All(sites.Sites.Statuses.Values, status => Assert.Equal(SiteState.Disconnected, status.SiteState));
    }

    [Fact]
    public void ATrustedNetworkSuspendsTheSessionUntilItIsLeft()
    {
        // The authorization names the DNS suffix that marks a trusted network.
        var tokens = new TokenProvider { AuthorizationData = new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.example" } };
        var sites = new SiteStatusProvider();
        var events = new List<string>();
        using var sitesLogic = new SitesLogic(new PipeVpnDriver(new PipeClientFactory("evsatix.test.nodriver", 1)), tokens,
            Certificates(tokens, null), sites, new UserActionLifeCycleLogic(), null!, () => null, new LogPackageHandler(Path.GetTempPath()),
            (_, _, _) => Task.CompletedTask, "test", DispatchProxy.Create<ISystemInformationProvider, DeviceNetwork>());
        sitesLogic.OnSuspendAsync += () =>
        {
            events.Add("suspend");
            sites.Suspended = true;
            return Task.CompletedTask;
        };
        sitesLogic.OnResume += () =>
        {
            events.Add("resume");
            sites.Suspended = false;
        };

        // The device's suffix has a trailing dot and still matches "corp.example".
        DeviceNetwork.Suffixes.Add("corp.example.");
        var now = Time.GetTimeInSecondsSinceStart();
        // One pass finds the suffix and raises OnSuspendAsync.
        sitesLogic.ProcessAsync(now).Wait();
        Assert.Equal(["suspend"], events);
        // Nothing is deployed while suspended.
        sites.SiteConfig = new SiteConfig();
        // While the session is suspended, the prerequisites fail even though a site config is set.
        Assert.False(sites.ArePrerequisitesFulfilled());

        DeviceNetwork.Suffixes.Clear();
        // The time is moved 31 seconds on so the check is due again. Finding no suffix, the pass
        // raises OnResume.
        sitesLogic.ProcessAsync(now + (TimePassed)31).Wait();
        Assert.Equal(["suspend", "resume"], events);
        Assert.True(sites.ArePrerequisitesFulfilled());
    }

    [Fact]
    public void ARefusedClientCertificateIsRenewedUnlessANewCaIsPendingAndTheNewOneDeployed()
    {
        // A unique pipe name keeps parallel runs from reaching each other's driver.
        var pipeName = "evsatix.test.driver." + Guid.NewGuid().ToString("N");
        var tokens = new TokenProvider { AuthorizationData = new AuthorizationData { Tokens = [Entitlement("site-a", ("gw-1", ConnectionHandshake.Tls))] } };
        var storage = DispatchProxy.Create<ISecureStorage, CertificateStorage>();
        ((CertificateStorage)(object)storage).Pkcs12 = ClientCertificate(DateTimeOffset.Now.AddDays(-1));
        var certificates = new CertificateProvider(storage, tokens);
        tokens.ClaimsToken = new ClaimsToken();
        Assert.True(certificates.RetrieveVpnCertificate(null!, storage, "vpn"));
        var sites = new SiteStatusProvider();
        // Starts the driver from the test output folder. Its standard output gives the lines the
        // test waits for.
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EvsatixVpnDriver"), ["--pipe", pipeName])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var driver = Process.Start(startInfo)!;
        var sitesLogic = new SitesLogic(new PipeVpnDriver(new PipeClientFactory(pipeName, 1)), tokens, certificates, sites,
            new UserActionLifeCycleLogic(), null!, () => null, new LogPackageHandler(Path.GetTempPath()), (_, _, _) => Task.CompletedTask, "test");
        // Runs one pass of the sites logic at the current time.
        void Pump() => sitesLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart()).Wait();
        // Reads the driver's output on a worker thread until a line starts with the given text.
        // The task also completes if the output ends.
        Task Printed(string start) => Task.Run(() =>
        {
            string? line;
            while ((line = driver.StandardOutput.ReadLine()) != null && !line.StartsWith(start))
            {
            }
        });

        try
        {
            // The driver reports that it is listening before any deploy.
            Assert.StartsWith("listening", driver.StandardOutput.ReadLine());
            var refused = Printed("deploy refused: the client certificate has expired");
            Until(() => refused.IsCompleted, Pump);
            // After the refusal, the logic asks for the VPN certificate to be renewed.
            Until(() => certificates.CertificationForceUpdate == CertificationForceUpdate.VpnCert, Pump);

            // With a new CA pending, a refusal must not turn the request into a VPN certificate
            // renewal.
            certificates.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            refused = Printed("deploy refused: the client certificate has expired");
            Until(() => refused.IsCompleted, Pump);
            // Gives the logic time to change the flag, if it would, before the flag is checked.
            Thread.Sleep(200);
            Assert.Equal(CertificationForceUpdate.NextCaCert, certificates.CertificationForceUpdate);
            // No site statuses exist, since nothing was deployed.
            Assert.Null(sites.Sites);

            // The renewed certificate (as the controller logic stores it) is deployed.
            certificates.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            ((CertificateStorage)(object)storage).Pkcs12 = ClientCertificate(DateTimeOffset.Now.AddDays(1));
            // Loads the renewed certificate the way the controller logic stores it.
            Assert.True(certificates.RetrieveVpnCertificate(null!, storage, "vpn"));
            var deployed = Printed("deploy site-a");
            // Waits for both the deploy line and a connected site-a.
            Until(() => deployed.IsCompleted && sites.Sites?.Statuses["site-a"].SiteState == SiteState.Connected, Pump);
        }
        finally
        {
            sitesLogic.Dispose();
            // Kills the driver and its child processes even when an assertion failed.
            driver.Kill(true);
        }
    }

    [Fact]
    public void AGatewaysRefusalSaysWhichTokenToRenewAndNewTokensAreOfferedAtOnce()
    {
        var tokens = new TokenProvider
        {
            ClaimsToken = new ClaimsToken { Token = "claims-1", Info = new ClaimsTokenInfo { TokenId = "claims-id-1" } },
            AuthorizationData = new AuthorizationData { Tokens = [Entitlement("site-a", ("gw-1", ConnectionHandshake.Tls))] },
        };
        var asked = new List<string>();
        // Answers each session request by its claims token. "claims-1" is refused as invalid with
        // its token id, "claims-2" is told to get new entitlements, and any other token gets a
        // session.
        var channels = new GatewayChannels(request =>
        {
            Assert.Equal(ControlChannelGatewayClient.SessionRequestMethod, request["method"]!.GetValue<string>());
            var claims = request["params"]![ControlChannelGatewayClient.ClaimsTokenParameter]!.GetValue<string>();
            // Requests are answered on the thread that sends them, so the list is locked.
            lock (asked) asked.Add(claims);
            return claims switch
            {
                "claims-1" => new JsonObject { ["error"] = new JsonObject { ["code"] = ControlChannelGatewayClient.ClaimsTokenInvalidCode, ["message"] = "expired", ["data"] = "claims-id-1" } },
                "claims-2" => new JsonObject { ["error"] = new JsonObject { ["code"] = ControlChannelGatewayClient.NewEntitlementTokenRequiredCode, ["message"] = "old entitlement" } },
                _ => new JsonObject { ["result"] = true },
            };
        });
        var sites = new SiteStatusProvider();
        var factory = new GatewayLogicFactory(channels, tokens, null!, sites, new UserActionLifeCycleLogic(), new LogPackageHandler(Path.GetTempPath()));
        // A gateway that is not in the site's entitlement gets no gateway logic.
        Assert.Null(factory.CreateGatewayLogic("site-a", "gw-other", "test", new ClientAppSource()));
        using var gateway = (GatewayLogic)factory.CreateGatewayLogic("site-a", "gw-1", "test", new ClientAppSource())!;
        void Pump() => gateway.Process(Time.GetTimeInSecondsSinceStart());

        // The invalid-claims error marks the claims token expired, and no session is granted.
        Until(() => tokens.ClaimsTokenValidity == TokenValidity.Expired, Pump);
        Assert.False(gateway.SessionGranted);

        // A new claims token is offered to the gateway without further waiting.
        tokens.ClaimsToken = new ClaimsToken { Token = "claims-2" };
        // The new-entitlement error marks the entitlement tokens for renewal.
        Until(() => tokens.EntitlementTokensValidity == TokenValidity.Renew, Pump);

        tokens.ClaimsToken = new ClaimsToken { Token = "claims-3" };
        Until(() => gateway.SessionGranted, Pump);
        // Each token was offered once, in the order it was set.
        Assert.Equal(["claims-1", "claims-2", "claims-3"], asked);

        // The site's VPN link lost: the control channel is opened again and the session asked for.
        sites.Sites = new Sites(new() { ["site-a"] = new SiteStatus { Status = "connected" } });
        // Going from connected to connecting counts as a lost VPN link.
        sites.Sites = new Sites(new() { ["site-a"] = new SiteStatus { Status = "connecting" } });
        // Pumps at ten seconds past now so that a delayed reconnect is due.
        Until(() => channels.Opened == 2 && gateway.SessionGranted, () => gateway.Process(Time.GetTimeInSecondsSinceStart() + (TimePassed)10));
        // The fourth request is the session asked for again on the new channel.
        Assert.Equal(4, asked.Count);
    }

    [Fact]
    public void ARenewalsSecondFactorIsAskedForAndItsOutcomeHandedBack()
    {
        var userActions = new UserActionLifeCycleLogic();
        // The controller proxy decides the outcome of each code.
        userActions.AddHandler(new RenewalMfaHandler(userActions, DispatchProxy.Create<IControllerApi, RenewalController>(), () => new CredentialProvider("idp")));
        var outcomes = new List<string>();
        RenewalMfaConsumable Renewal() => new("Code?", _ =>
        {
            outcomes.Add("renewed");
            return Task.CompletedTask;
        }, () => outcomes.Add("expired"), () => outcomes.Add("failed"), () => Task.CompletedTask);

        // Consuming a renewal shows a RenewalMfaAction that carries the renewal's message.
        userActions.ConsumeAsync(Renewal()).Wait();
        var mfa = Assert.IsType<RenewalMfaAction>(userActions.GetUserActionFromId(RenewalMfaAction.ActionId));
        Assert.Equal("Code?", mfa.Message);
        mfa.Pin = "999";
        // A wrong code keeps the action open and shows the controller's error on it.
        userActions.ProcessAsync(mfa).Wait();
        Assert.Equal("Invalid code.", userActions.GetUserActionFromId(RenewalMfaAction.ActionId).ErrorMessage.Message);
        mfa.Pin = "123";
        // The right code closes the action and runs the success callback.
        userActions.ProcessAsync(mfa).Wait();
        Assert.Null(userActions.GetUserActionFromId(RenewalMfaAction.ActionId));

        userActions.ConsumeAsync(Renewal()).Wait();
        var late = (RenewalMfaAction)userActions.GetUserActionFromId(RenewalMfaAction.ActionId);
        late.Pin = "late";
        // An expired first login runs the expired callback and closes the action.
        userActions.ProcessAsync(late).Wait();
        // The failed callback never runs in these two renewals.
        Assert.Equal(["renewed", "expired"], outcomes);
        Assert.Empty(userActions.GetPendingUserActions());
    }

    [Fact]
    public void WebLoginsRenewTheLoginAndAnswerAPasswordRemedy()
    {
        var provider = new SamlProvider("idp");
        var webLogin = new WebLogin(provider);
        var controller = new SamlController();
        var userActions = new UserActionLifeCycleLogic();
        userActions.AddHandler(new TokenRenewalHandler(userActions, () => provider, _ => webLogin));
        userActions.AddHandler(new RemedyHandler(userActions, controller, () => provider, _ => null, _ => webLogin));
        var renewed = false;

        // A SAML login is renewed through the web login once its action is processed.
        userActions.ConsumeAsync(new TokenRenewalConsumable(() => renewed = true)).Wait();
        userActions.ProcessAsync(userActions.GetUserActionFromId(RenewExternalAction.ActionId)).Wait();
        Assert.True(renewed);

        // A password login is renewed with the password given.
        var credentials = new CredentialProvider("pw") { Credentials = new Credentials("bob", "old") };
        var passwordActions = new UserActionLifeCycleLogic();
        passwordActions.AddHandler(new TokenRenewalHandler(passwordActions, () => credentials, _ => webLogin));
        renewed = false;
        // A password login shows a RenewCredentialsAction instead of using the web login.
        passwordActions.ConsumeAsync(new TokenRenewalConsumable(() => renewed = true)).Wait();
        var renewal = Assert.IsType<RenewCredentialsAction>(passwordActions.GetUserActionFromId(RenewCredentialsAction.ActionId));
        renewal.Password = "new";
        passwordActions.ProcessAsync(renewal).Wait();
        Assert.True(renewed);
        // The user name is kept and only the password is replaced.
        Assert.Equal(new Credentials("bob", "new"), credentials.Credentials);

        // A password remedy for the SAML provider shows an action under its own id, named after
        // the provider.
        userActions.ConsumeAsync(new RemedyEnterPassword("Log in again", new RemedyProperties("pw", "p1", "idp"), "pw-1", null), new ConsumableProperties()).Wait();
        var remedy = Assert.IsType<EnterPasswordExternalAction>(userActions.GetUserActionFromId("pw-1"));
        Assert.Equal("idp", remedy.Name);
        // Processing runs the web login as a remedy, which is its second call, and passes the
        // fresh token to the controller.
        userActions.ProcessAsync(remedy).Wait();
        // The plain renewal was not a remedy, but the remedy's login was.
        Assert.Equal([false, true], webLogin.Remedies);
        Assert.Equal(["saml-2"], controller.SamlTokens);
        Assert.Empty(userActions.GetPendingUserActions());
    }

    [Fact]
    public void APasswordRemedyIsAnsweredWithTheCertificatesSignature()
    {
        var provider = new Shared.Client.Logic.IdentityProviders.CertificateProvider("idp")
        {
            SecureCertificate = new SecureCertificate(DispatchProxy.Create<ISignableSecureCertificate, CertificateSigner>()),
        };
        var controller = new SamlController();
        var userActions = new UserActionLifeCycleLogic();
        userActions.AddHandler(new RemedyHandler(userActions, controller, () => provider, _ => null));

        userActions.ConsumeAsync(new RemedyEnterPassword("Prove it", new RemedyProperties("cert", "p1", "idp"), "pw-2", null), new ConsumableProperties()).Wait();
        // For a certificate provider the remedy becomes a certificate action, which signs instead
        // of asking for a password.
        userActions.ProcessAsync(Assert.IsType<EnterPasswordCertificateAction>(userActions.GetUserActionFromId("pw-2"))).Wait();

        // Exactly one signed answer reached the controller.
        var signed = Assert.Single(controller.Signed)!;
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed.Certificate));
        // The signature over the data verifies with the public key of the certificate that was
        // sent.
        Assert.True(certificate.GetRSAPublicKey()!.VerifyData(Convert.FromBase64String(signed.Data), Convert.FromBase64String(signed.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Empty(userActions.GetPendingUserActions());
    }

    [Fact]
    public void ASecurityKeySecondFactorWantsAKey()
    {
        var userActions = new UserActionLifeCycleLogic();
        // SamlController gives a FIDO2 seed, so this OTP remedy needs a security key.
        userActions.AddHandler(new RemedyHandler(userActions, new SamlController(), () => new CredentialProvider("idp"), _ => null));

        userActions.ConsumeAsync(new RemedyOtp("Touch your key", new RemedyProperties("fido", Guid.NewGuid(), "idp"), "key-1", null), new ConsumableProperties()).Wait();
        var otp = Assert.IsType<RemedyOtpAction>(userActions.GetUserActionFromId("key-1"));
        userActions.ProcessAsync(otp).Wait();
        // With no key found, the action stays open with this error.
        Assert.Equal("No security key was found.", userActions.GetUserActionFromId("key-1").ErrorMessage.Message);
    }

    [Fact]
    public void GatewayMessagesUpdateTheSitesGatewaysAppsAndSession()
    {
        var site = Entitlement("site-a", ("gw-1", ConnectionHandshake.Dtls));
        var tokens = new TokenProvider { AuthorizationData = new AuthorizationData { Tokens = [site] } };
        var apps = new ClientAppSource();
        var userActions = new UserActionLifeCycleLogic();
        // The remedy handler has no controller. Only showing remedy actions is checked here.
        userActions.AddHandler(new RemedyHandler(userActions, null!, () => null, _ => null));
        // The receiver is bound to site-a, so gateways, apps and sources all go to that site.
        var receiver = new ControlChannelReceiver("site-a", "test", userActions, tokens, apps, new LogPackageHandler(Path.GetTempPath()));
        var service = new ControlChannelClientRpcService(receiver);
        var updated = 0;
        tokens.OnGatewaysUpdated += () => updated++;
        var tokenIds = new List<(string, int)>();
        tokens.OnTokenIdUpdated += (id, timeLeft) => tokenIds.Add((id, timeLeft));

        // A relay replaces the site's gateways and raises OnGatewaysUpdated once.
        service.GatewayConfigRelay(JsonNode.Parse("""{"gateways":[{"name":"gw-7","hostname":"gw-7.example","weight":3},{"name":"gw-8","hostname":"gw-8.example","weight":1}]}""")!);
        Assert.Equal(1, updated);
        Assert.Equal(["gw-7", "gw-8"], site.SiteInfo.Gateways.Select(g => g.Name));
        // Relayed gateways keep the site's handshake, here DTLS.
        Assert.All(site.SiteInfo.Gateways, g => Assert.Equal(ConnectionHandshake.Dtls, g.VpnProtocol));
        // A relay without gateways leaves the site's gateways, and the next relay is taken.
        service.GatewayConfigRelay(JsonNode.Parse("""{"gateways":[]}""")!);
        service.GatewayConfigRelay(JsonNode.Parse("""{"gateways":[{"name":"gw-9","hostname":"gw-9.example","weight":1}]}""")!);
        Assert.Equal(["gw-9"], site.SiteInfo.Gateways.Select(g => g.Name));

        // Apps are added under the receiver's site, in the order given.
        service.AppUpdate(new() { ["wiki"] = new(), ["mail"] = new() });
        Assert.Equal(["site-a/wiki", "site-a/mail"], apps.ClientApps.Select(a => a.Site + "/" + a.Name));

        // Alternatives of one group come in order; a type this client does not know is skipped.
        service.RemedyActionsOneOfAsync(JsonNode.Parse("""{"groupId":"g1","displayName":"Access","actions":[{"type":"reason","message":"Why?","actionIdentifier":"r1","claimSuffix":"x","providerId":""},{"type":"teleport","actionIdentifier":"t1"},{"type":"display-message","message":"Hi","actionIdentifier":"m1"}]}""")!).Wait();
        Assert.Equal([("r1", "reason", "g1"), ("m1", "displayMessage", "g1")],
            userActions.GetPendingUserActions().Select(a => (a.Id, a.Type, a.GroupId)));
        // A reason action records the site as its source.
        Assert.Equal("site-a", ((ReasonAction)userActions.GetUserActionFromId("r1")).Source);

        // A session removed after the logout cleared the tokens changes nothing.
        service.SessionRemoved(JsonNode.Parse("""{"reason":"logout"}""")!);
        // Without a claims token, no token id is reported.
        Assert.Empty(tokenIds);
        tokens.ClaimsToken = new ClaimsToken { Info = new ClaimsTokenInfo { TokenId = "claims-id" } };
        // With a claims token, a removed session reports the token's id with no time left.
        service.SessionRemoved(JsonNode.Parse("""{"reason":"admin"}""")!);
        // A renewal notice reports the id with the time left it gives.
        service.TokenRenewalNotification(JsonNode.Parse("""{"id":"claims-id","timeLeft":60}""")!);
        Assert.Equal([("claims-id", 0), ("claims-id", 60)], tokenIds);
    }
}
