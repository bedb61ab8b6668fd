using Evsatix.Stubs.Controller;
using System.Net;
using System.Text.Json.Nodes;
using Shared.Client.Resources;

namespace Evsatix.Tests;

/// <summary>
/// Login, sessions and logout: the client driven through the UI calls against the controller
/// stand-in, one login kind at a time.
/// </summary>
public class LoginTests
{
    /// <summary>
    /// The same secret goes into the controller data for the OTP user and into Totp.Code. The
    /// on-boarding action must show it unchanged.
    /// </summary>
    private const string OtpSecret = "JBFHX9CSUMMI2IFV";

    /// <summary>
    /// A new object on each read. Each user's sites list, in its order, is what Sites reports after
    /// that user logs in.
    /// </summary>
    private static object Data => new
    {
        apiVersions = new[] { 1 },
        identityProviders = new object[]
        {
            new { id = "11111111-1111-1111-1111-111111111111", name = "local", type = "credentials" },
            new { id = "22222222-2222-2222-2222-222222222222", name = "web", type = "saml" },
            new { id = "33333333-3333-3333-3333-333333333333", name = "smartcard", type = "certificate" },
        },
        users = new object[]
        {
            new { username = "alice", password = "alice-password", provider = "local", sites = new[] { "office" } },
            new { username = "bob", password = "bob-password", provider = "local", sites = new[] { "office", "lab" }, messageOfTheDay = "Maintenance on Sunday.", passwordWarning = "Your password expires soon." },
            new { username = "carol", password = "carol-password", provider = "local", sites = new[] { "office" }, onBoarding = "secret", otpSecret = OtpSecret },
            new { username = "dave", password = "dave-password", provider = "local", sites = new[] { "lab" }, onBoarding = "push" },
            new { username = "erin", provider = "web", sites = new[] { "office" } },
            new { username = "frank", provider = "smartcard", sites = new[] { "lab" } },
        },
        sites = new object[]
        {
            new { name = "office", id = "44444444-4444-4444-4444-444444444444", gateways = new[] { new { name = "office-gw1", host = "127.0.0.1", vpnProtocol = "dtls", weight = 100 } } },
            new { name = "lab", id = "55555555-5555-5555-5555-555555555555", gateways = new[] { new { name = "lab-gw1", host = "127.0.0.1", vpnProtocol = "quic", weight = 100 } } },
        },
    };

    /// <summary>
    /// The "i67-" prefix is handed to RunClient. The default uiDelay is zero.
    /// </summary>
    private static void RunClient(ProgramRunner runner, Action<UiConnection> session, TimeSpan uiDelay = default) =>
        runner.RunClient("i67-", session, uiDelay);

    /// <summary>
    /// The state once it satisfies the condition; the UI asks for it again until then.
    /// </summary>
    private static JsonNode WaitForState(UiConnection ui, Func<JsonNode, bool> condition, string what)
    {
        // Polls every 100 ms for 20 seconds. The condition is checked before the deadline, so a
        // match on the last poll still returns. Assert.Fail throws with the last state's JSON.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var state = ui.State();
            if (condition(state))
            {
                return state;
            }

            if (DateTime.UtcNow > deadline)
            {
                Assert.Fail($"The state never showed {what}: {state.ToJsonString()}");
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Returns the first pending action of that type, or null. An action without a type never
    /// matches.
    /// </summary>
    private static JsonNode? Action(JsonNode state, string type) =>
        state["pendingActions"]!.AsArray().FirstOrDefault(action => action!["type"]?.GetValue<string>() == type);

    /// <summary>
    /// Returns null when the action, its errorMessage or the message is missing.
    /// </summary>
    private static string? ActionError(JsonNode state, string type) => Action(state, type)?["errorMessage"]?["message"]?.GetValue<string>();

    /// <summary>
    /// Every status other than Idle counts, including states between Idle and ConnectedAll.
    /// </summary>
    private static bool LoggedIn(JsonNode state) => state["connectionStatus"]!.GetValue<string>() != "Idle";

    /// <summary>
    /// Throws when sessionDetails or its sites are missing. After a logout an empty array is
    /// expected.
    /// </summary>
    private static List<string> Sites(JsonNode state) =>
        state["sessionDetails"]!["sites"]!.AsArray().Select(site => site!.GetValue<string>()).ToList();

    private static async Task<ControllerStandIn> StartControllerAsync(ProgramRunner runner) =>
        await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "controller"), Data);

    private static void AddProfile(UiConnection ui, ControllerStandIn controller, string provider)
    {
        // A null error in the call's result means the client accepted the URL.
        Assert.Null(ui.Call("setProvidedUrl", [controller.ProfileUrl(provider)])["result"]!["error"]);
    }

    [Fact]
    public async Task APasswordLoginFailsWithTheCodesErrorsThenLogsInIsRememberedAndLogsOut()
    {
        using var runner = new ProgramRunner();
        await using var controller = await StartControllerAsync(runner);

        RunClient(runner, ui =>
        {
            AddProfile(ui, controller, "local");
            WaitForState(ui, s => Action(s, "credentialsLogin") != null, "the password login");

            // The refused password and the empty password must each produce their own
            // DisplayMessages text on the same action.
            ui.Call("loginCredentials", ["alice", "wrong-password"]);
            WaitForState(ui, s => ActionError(s, "credentialsLogin") == DisplayMessages.LoginFailed, "the refused password");
            ui.Call("loginCredentials", ["alice", ""]);
            WaitForState(ui, s => ActionError(s, "credentialsLogin") == DisplayMessages.InvalidPassword, "the empty password");

            // The third argument, true, is what the later runs rely on: they log in without ever
            // calling loginCredentials.
            ui.Call("loginCredentials", ["bob", "bob-password", true]);
            var state = WaitForState(ui, LoggedIn, "the login");
            // The order is the one in the user's data, office before lab.
            Assert.Equal(["office", "lab"], Sites(state));
            // The message of the day waits for its answer, which takes it away.
            state = WaitForState(ui, s => Action(s, "messageOfTheDay") != null && Action(s, "passwordExpiration") != null,
                "the message of the day and the password warning");
            Assert.Equal("Your password expires soon.", Action(state, "passwordExpiration")!["message"]!.GetValue<string>());
            var motd = Action(state, "messageOfTheDay")!;
            Assert.Equal("Maintenance on Sunday.", motd["message"]!.GetValue<string>());
            // The answer names the action by its id, taken from the state.
            Assert.Null(ui.Call("respondMotd", [motd["id"]!.GetValue<string>()])["result"]!["error"]);
            WaitForState(ui, s => Action(s, "messageOfTheDay") == null, "the answered message of the day gone");
        });

        // Remembered: the next start logs in by itself, also when the UI connects after the session's first tick.
        RunClient(runner, ui => WaitForState(ui, LoggedIn, "the login with the stored credentials"), TimeSpan.FromSeconds(3));

        // And a logout goes back to the login.
        RunClient(runner, ui =>
        {
            WaitForState(ui, LoggedIn, "the login with the stored credentials");
            ui.Call("logout", [""]);
            var state = WaitForState(ui, s => !LoggedIn(s) && Action(s, "credentialsLogin") != null, "the logout");
            // After the logout the session lists no sites.
            Assert.Empty(Sites(state));
        });
    }

    [Fact]
    public async Task ANewDeviceLogsInAfterItsSecondFactorAWrongCodeFirstAndAPushToo()
    {
        using var runner = new ProgramRunner();
        await using var controller = await StartControllerAsync(runner);

        RunClient(runner, ui =>
        {
            AddProfile(ui, controller, "local");
            WaitForState(ui, s => Action(s, "credentialsLogin") != null, "the password login");
            ui.Call("loginCredentials", ["carol", "carol-password"]);
            var state = WaitForState(ui, s => Action(s, "onBoardingOtp") != null, "the second factor");
            // The second factor arrives as an onBoardingOtp action that carries the secret.
            Assert.Equal(OtpSecret, Action(state, "onBoardingOtp")!["secret"]!.GetValue<string>());

            // Cancelled, the login starts again.
            ui.Call("cancelLogin", [""]);
            WaitForState(ui, s => Action(s, "credentialsLogin") != null && Action(s, "onBoardingOtp") == null, "the login after the cancel");
            ui.Call("loginCredentials", ["carol", "carol-password"]);
            WaitForState(ui, s => Action(s, "onBoardingOtp") != null, "the second factor again");

            // Whether "000000" is refused is read only from the error on the onBoardingOtp action.
            ui.Call("loginMfaCode", ["000000"]);
            WaitForState(ui, s => ActionError(s, "onBoardingOtp") != null, "the refused code");
            // The code is computed now from the same secret, so the client can pass it on while it
            // is still current.
            ui.Call("loginMfaCode", [Totp.Code(OtpSecret, DateTimeOffset.UtcNow)]);
            WaitForState(ui, LoggedIn, "the login after the code");

            // The device is on-boarded now: the next login needs no second factor.
            ui.Call("logout", [""]);
            WaitForState(ui, s => Action(s, "credentialsLogin") != null, "the login after the logout");
            ui.Call("loginCredentials", ["carol", "carol-password"]);
            WaitForState(ui, LoggedIn, "the login of the on-boarded device");

            ui.Call("logout", [""]);
            WaitForState(ui, s => Action(s, "credentialsLogin") != null, "the login after the second logout");
            ui.Call("loginCredentials", ["dave", "dave-password"]);
            // This user's on-boarding is push: the action must carry push = true, and loginMfaPush
            // answers it without a code.
            WaitForState(ui, s => Action(s, "onBoardingOtp")?["push"]?.GetValue<bool>() == true, "the push");
            ui.Call("loginMfaPush", [""]);
            Assert.Equal(["lab"], Sites(WaitForState(ui, LoggedIn, "the login after the push")));
        });
    }

    [Fact]
    public async Task AWebLoginGoesThroughTheIdentityProvidersPageAndTheCallback()
    {
        using var runner = new ProgramRunner();
        await using var controller = await StartControllerAsync(runner);

        RunClient(runner, ui =>
        {
            AddProfile(ui, controller, "web");
            // The web provider offers an externalLogin action instead of a credentials one.
            WaitForState(ui, s => Action(s, "externalLogin") != null, "the web login");
            ui.Call("loginSaml", [""]);
            // The URL to open comes in a samlLink notification, not in the state.
            var link = WaitForNotification(ui, "samlLink");
            var url = link["params"]!["url"]!.GetValue<string>();

            // The browser: the identity provider's form, then its redirect to the callback.
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
                AllowAutoRedirect = false,
            };
            using var browser = new HttpClient(handler);
            // The relayState query value is posted back with the username that picks the web user.
            var relayState = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query)["relayState"]!;
            var answer = browser.PostAsync(url.Split('?')[0], new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["username"] = "erin", ["relayState"] = relayState,
            })).GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
            // The redirect's Location must start with the relay state; the test follows it by
            // hand.
            Assert.StartsWith(relayState, answer.Headers.Location!.ToString());
            // Requesting the Location reaches the callback; a non-success status fails with the
            // status and the URL.
            var callback = browser.GetAsync(answer.Headers.Location).GetAwaiter().GetResult();
            Assert.True(callback.IsSuccessStatusCode, $"{callback.StatusCode} {answer.Headers.Location}");

            Assert.Equal(["office"], Sites(WaitForState(ui, LoggedIn, "the web login")));
        });
    }

    [Fact]
    public async Task ACertificateOfTheUsersStoreLogsIn()
    {
        using var runner = new ProgramRunner();
        await using var controller = await StartControllerAsync(runner);
        // The certificate is put into the store before the client starts.
        var thumbprint = StoreUserCertificate(runner, controller);

        RunClient(runner, ui =>
        {
            AddProfile(ui, controller, "smartcard");
            // The wait lasts until the action lists at least one certificate. A missing list
            // compares as false.
            var state = WaitForState(ui, s => Action(s, "certificateLogin")?["certificates"]?.AsArray().Count > 0, "the certificate login");
            Assert.Equal(thumbprint, Action(state, "certificateLogin")!["certificates"]![0]!["id"]!.GetValue<string>());

            // An unknown thumbprint is refused in the call's own result, not later in the state.
            Assert.NotNull(ui.Call("loginCertificate", ["no-such-thumbprint"])["result"]!["error"]);
            ui.Call("loginCertificate", [thumbprint]);
            Assert.Equal(["lab"], Sites(WaitForState(ui, LoggedIn, "the certificate login")));
        });
    }

    [Fact]
    public async Task ACertificateOnASmartCardAsksForItsPinRefusesAWrongOneAndGoesBackWhenCancelled()
    {
        using var runner = new ProgramRunner();
        await using var controller = await StartControllerAsync(runner);
        var thumbprint = StoreUserCertificate(runner, controller);
        // The test writes 2468 into a file named after the thumbprint. The calls below use 1357 as
        // the wrong PIN and 2468 as the right one.
        var card = Directory.CreateDirectory(Path.Combine(runner.ConfigFolder, "EvsatixHost", "smartcard")).FullName;
        File.WriteAllText(Path.Combine(card, thumbprint + ".pin"), "2468");

        RunClient(runner, ui =>
        {
            AddProfile(ui, controller, "smartcard");
            WaitForState(ui, s => Action(s, "certificateLogin")?["certificates"]?.AsArray().Count > 0, "the certificate login");
            ui.Call("loginCertificate", [thumbprint]);
            WaitForState(ui, s => Action(s, "certificateLogin")?["showPinUi"]?.GetValue<bool>() == true, "the PIN entry");

            ui.Call("loginCertificatePin", ["1357"]);
            var refused = WaitForState(ui, s => ActionError(s, "certificateLogin") != null, "the refused PIN");
            // After a refused PIN the PIN entry stays open, with the error on the same action.
            Assert.True(Action(refused, "certificateLogin")!["showPinUi"]!.GetValue<bool>());
            // A cancelled PIN goes back to the choice of certificate, which asks for it again.
            ui.Call("loginCertificatePinCancel");
            WaitForState(ui, s => Action(s, "certificateLogin")?["showPinUi"]?.GetValue<bool>() == false, "the choice of certificate");
            ui.Call("loginCertificate", [thumbprint]);
            WaitForState(ui, s => Action(s, "certificateLogin")?["showPinUi"]?.GetValue<bool>() == true, "the PIN entry again");

            ui.Call("loginCertificatePin", ["2468"]);
            Assert.Equal(["lab"], Sites(WaitForState(ui, LoggedIn, "the smart-card login")));
        });
    }

    /// <summary>
    /// The stand-in wrote the user's certificate; it goes into the user's personal store as .NET
    /// keeps it on Linux, under the HOME the client gets.
    /// </summary>
    private static string StoreUserCertificate(ProgramRunner runner, ControllerStandIn controller)
    {
        var pkcs12 = File.ReadAllBytes(Path.Combine(controller.StateFolder, "frank.pfx"));
        // Loaded without a password only to read its thumbprint. The original bytes are what go
        // into the store.
        using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(pkcs12, null);
        var store = Path.Combine(runner.ConfigFolder, ".dotnet", "corefx", "cryptography", "x509stores", "my");
        Directory.CreateDirectory(store);
        // Named <thumbprint>.pfx. The returned Thumbprint is the uppercase hex string that the
        // certificateLogin action must show as the certificate's id.
        File.WriteAllBytes(Path.Combine(store, certificate.Thumbprint + ".pfx"), pkcs12);
        return certificate.Thumbprint;
    }

    private static JsonNode WaitForNotification(UiConnection ui, string method)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // Polls for 20 seconds and makes a getEntitlements call between checks. Once the deadline
        // passes, Assert.True fails with the method's name.
        while (ui.LastNotification(method) == null)
        {
            Assert.True(DateTime.UtcNow < deadline, $"No {method} notification came.");
            Thread.Sleep(100);
            ui.Call("getEntitlements", [""]);
        }

        return ui.LastNotification(method)!;
    }
}
