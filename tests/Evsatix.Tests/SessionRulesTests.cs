/*
 * Checks session rules using real logic classes, passing null! for dependencies the paths under
 * test never touch. One test wires SessionParts into a SessionLogic and drives
 * TokenProvider.UpdateTokenId. Another steps ControllerLogic through Time values one second apart
 * against a port that accepts and closes, recording the second of each connection. The last test
 * puts FakeSession objects into a SessionCollection and lets SessionCollectionLogic carry out
 * queued profile selections.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Evsatix.Tests;

/// <summary>
/// The rules the sessions rest on: how the gateways' token news set the token status, how a
/// failing controller is retried, and how a profile switch picks and hands over sessions.
/// </summary>
public class SessionRulesTests
{
    private static Profile MakeProfile(string name, Grouping? grouping = null) =>
        new(name, new ControllerUrl(new Uri($"https://{name}.example/"), null), "ab", new CredentialProvider("local")) { Grouping = grouping };

    [Fact]
    public void TheGatewaysTokenNewsRenewOrExpireTheClaimsTokenOrTheEntitlementsByTheirId()
    {
        var tokenProvider = new TokenProvider();
        var userActions = new UserActionLifeCycleLogic();
        // The factory delegates throw, so the test fails if the session tries to create controller
        // logic or an onboarding handler.
        var parts = new SessionParts
        {
            TokenProvider = tokenProvider,
            CertificateProvider = new Shared.Client.Logic.Provider.CertificateProvider(null!, tokenProvider),
            ControllerLoginApi = new ControllerLoginApi(null!, null!, null!, tokenProvider, false),
            SiteStatusProvider = new SiteStatusProvider(),
            UserActionLifeCycleLogic = userActions,
            ActionCenter = new ActionCenter(userActions),
            ShouldAutoLogin = () => false,
            CreateControllerLogic = (_, _) => throw new InvalidOperationException(),
            CreateOnBoardingHandler = _ => throw new InvalidOperationException(),
            SendCurrentState = () => { },
        };
        // Built only for its effect on the shared parts, and the instance is dropped. The
        // assertions below expect UpdateTokenId to set token status once it exists.
        _ = new SessionLogic(MakeProfile("a"), parts, null!, _ => throw new InvalidOperationException());
        tokenProvider.ClaimsToken = new ClaimsToken { Info = new ClaimsTokenInfo { TokenId = "claims" } };
        tokenProvider.AuthorizationData = new AuthorizationData
        {
            Tokens = [new EntitlementToken { TokenInfo = new TokenInfo { TokenId = "site" } }],
        };

        // The claims token's own id with 120 gives Renew, and with 0 gives Expired, leaving the
        // entitlements Valid. The entitlement id with 0 expires the entitlements. An unknown id
        // changes nothing.
        tokenProvider.UpdateTokenId("claims", 120);
        Assert.Equal(TokenValidity.Renew, tokenProvider.ClaimsTokenValidity);
        tokenProvider.UpdateTokenId("claims", 0);
        Assert.Equal(TokenValidity.Expired, tokenProvider.ClaimsTokenValidity);
        Assert.Equal(TokenValidity.Valid, tokenProvider.EntitlementTokensValidity);

        tokenProvider.UpdateTokenId("site", 0);
        Assert.Equal(TokenValidity.Expired, tokenProvider.EntitlementTokensValidity);

        tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        tokenProvider.UpdateTokenId("someone-else", 0);
        Assert.Equal(TokenValidity.Valid, tokenProvider.ClaimsTokenValidity);
    }

    [Fact]
    public async Task AFailingControllerIsTriedAgainAfterAWaitThatDoublesUpToAMinute()
    {
        // A port that accepts and closes: every pass of the controller logic connects once and
        // fails.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The trusted CA is a fresh self-signed certificate, and the listener closes without
        // speaking TLS, so every attempt fails.
        var url = new ControllerUrl(new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/"), null);
        var tokenProvider = new TokenProvider();
        var certificateProvider = new Shared.Client.Logic.Provider.CertificateProvider(null!, tokenProvider) { CaCertificate = CaCertificate() };
        var appConfiguration = new AppConfiguration(null!, null!);
        var controllerApi = new ControllerApi(null!, null!, certificateProvider, tokenProvider, null!,
            new Shared.Client.DeviceClaims.DeviceClaimsHandler(null!, appConfiguration, default), new OverrideSrcIpProvider(), 5);
        var controllerLogic = new ControllerLogic(url, new CredentialProvider("local"), controllerApi, new UserActionLifeCycleLogic(),
            tokenProvider, certificateProvider, new SiteStatusProvider(), 3600);

        // Records the value of second when each connection is accepted. The accept loop runs on
        // another thread, hence the lock, Volatile.Read and Interlocked.Increment.
        var attempts = new List<long>();
        var second = 0;
        var accepting = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                lock (attempts)
                {
                    attempts.Add(Volatile.Read(ref second));
                }
            }
        });
        // Processing seconds 0 to 70 must connect at 0, 1, 3, 7, 15, 31 and 63. The gaps of 1, 2,
        // 4, 8, 16 and 32 double each time, and the next attempt would fall after 70.
        for (; second <= 70; Interlocked.Increment(ref second))
        {
            await controllerLogic.ProcessAsync(new Time(second));
        }

        // Stopping the listener makes the pending accept throw, which is the only way the accept
        // loop ends.
        listener.Stop();
        await Assert.ThrowsAnyAsync<Exception>(() => accepting);
        Assert.Equal([0L, 1, 3, 7, 15, 31, 63], attempts);
    }

    private static string CaCertificate()
    {
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=test CA", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Returns the DER bytes in base64, without the key, which is all CaCertificate needs.
        return Convert.ToBase64String(certificate.RawData);
    }

    [Fact]
    public async Task ASwitchSuspendsTheLoggedInSessionPrefersAvailableWeightedSessionsAndAnAbortKeepsThePrevious()
    {
        var sessionCollection = new SessionCollection();
        var logic = new SessionCollectionLogic(new SessionLogicFactory(null!, default, null, null), sessionCollection,
            new Shared.Client.Logic.Components.ClientIdle.NullClientIdleLogic());
        // single is logged in with status ConnectedNone. weighted and fallback share "group" with
        // weights 5 and 0.
        var single = new FakeSession(MakeProfile("single")) { Status = ConnectionStatus.ConnectedNone };
        var weighted = new FakeSession(MakeProfile("weighted", new Grouping("group", 5)));
        var fallback = new FakeSession(MakeProfile("fallback", new Grouping("group", 0)));
        sessionCollection.SessionLogics.AddRange([single, weighted, fallback]);
        sessionCollection.CurrentSessionLogic = single;

        // Selecting fallback's profile still makes weighted current, because within a group the
        // available session with the higher weight is preferred. The logged-in single is suspended
        // on the way.
        sessionCollection.QueueSessionSelection(fallback.Profile);
        await logic.ProcessAsync(new Time(1));
        Assert.Same(weighted, sessionCollection.CurrentSessionLogic);
        Assert.True(single.IsSuspended);
        Assert.False(logic.IsFallbackSession());

        // With the weighted one unavailable the fallback is taken.
        weighted.UnavailableAt = DateTimeOffset.UtcNow;
        sessionCollection.QueueSessionSelection(weighted.Profile);
        await logic.ProcessAsync(new Time(2));
        Assert.Same(fallback, sessionCollection.CurrentSessionLogic);
        Assert.True(logic.IsFallbackSession());

        // The user aborts while the logged-in session is being suspended: it stays.
        sessionCollection.CurrentSessionLogic = single;
        // The abort fires from inside SuspendAsync. single must then stay current and be resumed,
        // and the selection must no longer be ongoing.
        single.OnSuspend = logic.AbortProfileSelection;
        sessionCollection.QueueSessionSelection(weighted.Profile);
        await logic.ProcessAsync(new Time(3));
        Assert.Same(single, sessionCollection.CurrentSessionLogic);
        Assert.False(single.IsSuspended);
        Assert.False(logic.ProfileSelectionOngoing);
    }

    /// <summary>
    /// Records suspension and resumption. Logout sets Idle. Every other member returns nothing or
    /// does nothing.
    /// </summary>
    private sealed class FakeSession(Profile profile) : ISessionLogic
    {
        public ConnectionStatus Status { get; set; }

        public IReadOnlyList<Shared.Client.Logic.Components.Sites.Types.SiteDetails> SiteDetails => [];

        public Action? OnSuspend { get; set; }

        public Profile Profile { get; } = profile;

        public DateTimeOffset UnavailableAt { get; set; } = DateTimeOffset.MinValue;

        public ConnectionStatus ConnectionStatus => Status;

        public bool IsSuspended { get; private set; }

        public IActionCenter? ActionCenter => null;

        public SessionDetailsHandler SessionDetailsHandler { get; } = new();

        public ControllerDefinedClientSettings? ClientSettings => null;

        public string? HelpUrl => null;

        public Task ProcessAsync(Time currentTime) => Task.CompletedTask;

        /// <summary>
        /// The flag is set before OnSuspend runs, so the abort sees single suspended and Resume is
        /// what clears it.
        /// </summary>
        public Task SuspendAsync(bool logout)
        {
            IsSuspended = true;
            OnSuspend?.Invoke();
            return Task.CompletedTask;
        }

        public void Resume() => IsSuspended = false;

        public void Logout(bool removeCredentials, ErrorMessage? errorMessage) => Status = ConnectionStatus.Idle;

        public bool IsLicenseExpiredErrorMessage() => false;

        public void ClearLoginErrorMessage()
        {
        }

        public void ResetAllSitesDownTimeStamp()
        {
        }

        public void PortalBannerShown()
        {
        }

        public Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration) => Task.CompletedTask;

        public Task AbortPendingUserActionsAsync(Type actionType) => Task.CompletedTask;

        public void LogExtraInfo(string directory)
        {
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
