/*
 * Tests how controller profiles are added, checked, stored and removed. Client processes make the
 * UI calls against a local controller, and other tests call UrlFormatter and the
 * profile-configuration extension methods directly. A reply's result object may carry an error
 * string, which is compared with DisplayMessages. Profiles are read from currentState
 * notifications, and the setup updates those only on its next tick, so ProfileIds polls. A second
 * RunClient on the same runner shows what the first start stored.
 */
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Url;

namespace Evsatix.Tests;

/// <summary>
/// Controller profiles: added from a profile URL through the UI calls, checked against the
/// controller stand-in, stored, selected and removed.
/// </summary>
public class ControllerProfileTests
{
    private static void RunClient(ProgramRunner runner, Action<UiConnection> session) => runner.RunClient("i67-", session);

    private static JsonNode Result(JsonNode reply) => reply["result"]!;

    /// <summary>
    /// Null when the reply carries no error, which is how the tests tell success.
    /// </summary>
    private static string? Error(JsonNode reply) => reply["result"]!["error"]?.GetValue<string>();

    /// <summary>
    /// The profiles of the state, once they are the expected ones (the setup applies queued work
    /// on its next tick); a call that sends the state asks for it.
    /// </summary>
    private static List<string> ProfileIds(UiConnection ui, params string[] expected)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // This call is used only because its reply sends a fresh current state.
            ui.Call("setAutoStart", [false]);
            var ids = ui.LastNotification("currentState")!["params"]!["profiles"]!.AsArray()
                .Select(p => p!["id"]!.GetValue<string>()).ToList();
            // On timeout the current list is returned anyway, so the caller's assertion shows what
            // was there instead.
            if (ids.SequenceEqual(expected) || DateTime.UtcNow > deadline)
            {
                return ids;
            }

            Thread.Sleep(100);
        }
    }

    [Fact]
    public async Task AProfileAddedThroughTheUiIsStoredSelectedRemovedAndLoadedOnTheNextStart()
    {
        using var runner = new ProgramRunner();
        await using var controller = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "controller"));
        // Profile ids have the form host:port/provider, as the expected lists here build them.
        var local = $"127.0.0.1:{controller.Port}/local";
        var web = $"127.0.0.1:{controller.Port}/web";

        RunClient(runner, ui =>
        {
            Assert.True(Result(ui.Call("setProvidedUrl", [controller.ProfileUrl("local")]))["result"]!.GetValue<bool>());
            Assert.Equal([local], ProfileIds(ui, local));

            Assert.Null(Error(ui.Call("setProvidedUrl", [controller.ProfileUrl("web")])));
            // Profiles are listed in the order they were added.
            Assert.Equal([local, web], ProfileIds(ui, local, web));

            Assert.Null(Error(ui.Call("setProfile", [web])));
            Assert.Null(Error(ui.Call("removeProfile", [local])));
            // Removing an unknown id is an error rather than doing nothing.
            Assert.NotNull(Error(ui.Call("removeProfile", ["no-such-profile"])));
            Assert.Equal([web], ProfileIds(ui, web));

            // Both calls accept an empty argument without an error.
            Assert.Null(Error(ui.Call("verifyUserApproval", [""])));
            Assert.Null(Error(ui.Call("abortProfileSelection", [""])));
        });

        // The second start loads the stored profile list, with local removed and web kept.
        RunClient(runner, ui => Assert.Equal([web], ProfileIds(ui, web)));
    }

    [Fact]
    public async Task ProfileUrlsThatCannotBeUsedGiveTheCodesOwnErrors()
    {
        using var runner = new ProgramRunner();
        await using var controller = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "controller"));
        // This controller lists only API version 2, which the client reports as incompatible.
        await using var otherVersion = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "other"),
            new { apiVersions = new[] { 2 }, identityProviders = Array.Empty<object>(), users = Array.Empty<object>(), sites = Array.Empty<object>() });

        RunClient(runner, ui =>
        {
            // Same length as the real fingerprint, but a different value, so the certificate check
            // must fail.
            var wrongFingerprint = controller.ProfileUrl("local").Replace(controller.CaFingerprint, new string('a', 64));
            Assert.Equal(DisplayMessages.InvalidCertificateError, Error(ui.Call("setProvidedUrl", [wrongFingerprint])));

            // "nobody" is not one of the controller's identity providers.
            var unknownProvider = controller.ProfileUrl("nobody");
            Assert.Equal(DisplayMessages.InvalidIdentityProvider, Error(ui.Call("setProvidedUrl", [unknownProvider])));

            Assert.Equal(DisplayMessages.ApiIncompatibleError, Error(ui.Call("setProvidedUrl", [otherVersion.ProfileUrl("local")])));

            // Binding to port 0 and stopping the listener at once gives a port that nothing
            // listens on.
            using var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            var closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var unreachable = $"https://127.0.0.1:{closedPort}/?fingerprint={controller.CaFingerprint}&provider=local";
            Assert.StartsWith("Connection to", Error(ui.Call("setProvidedUrl", [unreachable])));

            // Plain http and no fingerprint make the URL invalid before any connection is tried.
            Assert.Equal(DisplayMessages.InvalidControllerUrl, Error(ui.Call("setProvidedUrl", ["http://127.0.0.1/?provider=local"])));

            Assert.True(Result(ui.Call("validateUrl", [controller.ProfileUrl("local")]))["result"]!.GetValue<bool>());
            // The URL can be validated without adding a profile; a fingerprint with no provider is
            // invalid.
            Assert.Equal(DisplayMessages.InvalidControllerUrl, Error(ui.Call("validateUrl", ["https://127.0.0.1/?fingerprint=ab"])));

            // None of the refused URLs left a profile behind.
            Assert.Empty(ProfileIds(ui));
        });
    }

    [Fact]
    public async Task TheStoredCaOfAHostPinsItsControllerFromThenOn()
    {
        using var runner = new ProgramRunner();
        // No using here, because this controller is disposed halfway through the test.
        var first = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "first"));
        await using var second = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "second"));

        RunClient(runner, ui =>
        {
            Assert.Null(Error(ui.Call("setProvidedUrl", [first.ProfileUrl("local")])));
        });
        await first.DisposeAsync();

        // The second controller on the same host has a CA of its own: its profile URL pins that CA,
        // but the CA stored for the host is the first one's, and the second's server does not
        // chain to it.
        RunClient(runner, ui =>
        {
            Assert.Equal(DisplayMessages.InvalidCertificateError, Error(ui.Call("setProvidedUrl", [second.ProfileUrl("web")])));
        });
    }

    [Fact]
    public void ProfileUrlsAreReadWithTheirFingerprintsProviderAndAdministratorControl()
    {
        // Trace: the https scheme is added and the path and query are dropped from the URL. The
        // fingerprints lose their colons and are lowercased, so AB:CD:EF becomes "abcdef" and
        // 01:02 becomes "0102", while the provider keeps its case.
        var url = UrlFormatter.ValidateControllerUrl("controller.example:8443/some/path?fingerprint=AB:CD:EF&provider=Local&name=Work&nextFingerprint=01:02",
            null, out var parsed);
        Assert.Equal("https://controller.example:8443/", url.ToString());
        Assert.Equal("abcdef", parsed.CaFingerprint);
        Assert.Equal("0102", parsed.NextCaFingerprint);
        Assert.Equal("Local", parsed.IdentityProviderName);
        Assert.Equal("Work", parsed.ProfileName);

        foreach (var bad in new[] { "", "http://controller.example/?provider=local", "https://controller.example/?fingerprint=ab" })
        {
            var e = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(bad, null, out _));
            Assert.Equal(DisplayMessages.InvalidControllerUrl, e.UserFriendlyError);
        }

        // The second argument lists admin-controlled collectives. ABCDEF lowercases to the listed
        // "abcdef", so the URL is refused.
        var controlled = Assert.Throws<UrlException>(() =>
            UrlFormatter.ValidateControllerUrl("https://controller.example/?fingerprint=ABCDEF&provider=local", ["abcdef"], out _));
        Assert.Equal(DisplayMessages.ProfilesControlledByAdmin, controlled.UserFriendlyError);
    }

    [Fact]
    public void AnAdministratorsConfigurationAddsUpdatesAdoptsAndRemovesProfilesOfItsCollectiveOnly()
    {
        const string collective = "abcdef";
        // Builds a profile on the given host; the profile's collective is set only when
        // configuredBy is not null.
        Profile MakeProfile(string host, string provider, string? configuredBy, string name = "p", string fingerprint = collective) =>
            new(name, new ControllerUrl(new Uri($"https://{host}/"), null), fingerprint, new CredentialProvider(provider))
            {
                ConfiguringCollective = configuredBy,
            };

        var configurations = new List<ProfileConfigurationContract>
        {
            new() { Url = $"https://a.example/?fingerprint={collective}&provider=local", Name = "renamed" },
            new() { Url = $"https://b.example/?fingerprint={collective}&provider=local", Group = "g", Weight = 5 },
            new() { Url = $"https://c.example/?fingerprint={collective}&provider=local" },
        }.ToProfileConfigurations();

        var configuredA = MakeProfile("a.example", "local", collective, "old name");
        var configuredGone = MakeProfile("d.example", "local", collective);
        var userAddedC = MakeProfile("c.example", "local", null);
        // Belongs to another collective with a fingerprint of its own, so the collective's changes
        // must not touch it.
        var otherCollective = MakeProfile("e.example", "local", "ffff", fingerprint: "ffff");
        var profiles = new List<Profile> { configuredA, configuredGone, userAddedC, otherCollective };

        // b is new; a and c exist (c as the user's own), so neither is new.
        Assert.Equal(["https://b.example/"], configurations.SelectNewProfiles(profiles).Select(c => c.ControllerUrl.Url.ToString()));
        // Only a is updated, taking the configured name; c is left alone because it is the user's
        // own.
        var updated = Assert.Single(configurations.SelectProfilesToBeUpdated(profiles, collective));
        Assert.Equal(("renamed", collective), (updated.Name, updated.ConfiguringCollective));
        // Only the profile with no configuring collective counts as added by the user.
        Assert.Equal([userAddedC], profiles.SelectProfilesAddedByUser(new ConfiguringCollectiveIdentifier { CaFingerprint = collective }));
        // d was configured by the collective and is no longer in the configuration, so it is
        // removed. e is kept because it belongs to "ffff".
        Assert.Equal([configuredGone], profiles.SelectRemovedProfiles(configurations, collective));

        var noFingerprint = new List<ProfileConfigurationContract> { new() { Url = "https://a.example/?provider=local" } };
        // A configuration URL without a fingerprint cannot be converted, so it throws.
        Assert.Throws<ArgumentException>(() => noFingerprint.ToProfileConfigurations());
    }
}
