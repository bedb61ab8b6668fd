/*
 * Runs the program end to end, driving its UI through the callback given to RunClient.
 * ControllerStandIn serves the Data fixture as a profile. VpnDriverStandIn records into Printed
 * what the program sends it, and Send pushes gateway requests back. The callback logs in and waits
 * for both sites to connect. It then takes a message, a second factor, a reason and a password
 * request through the pending actions, in that order, and ends with logout. Each step polls with
 * Wait.Until because the program reacts asynchronously.
 */
using System.Text.Json.Nodes;
using Evsatix.Stubs.Controller;

namespace Evsatix.Tests;

/// <summary>
/// A login's sites through the VPN driver stand-in (on the program's pipe "evsatixdriver"), with
/// the controller stand-in: connected, a gateway's remedies answered, taken down at logout.
/// </summary>
public class SitesLoginTests
{
    /// <summary>
    /// Shared by the user entry in Data and by the Totp.Code call for the second factor, so the
    /// computed code matches the secret the controller is given.
    /// </summary>
    private const string OtpSecret = "JBFHX9CSUMMI2IFV";

    /// <summary>
    /// A property, so each access builds a fresh object. The one user is entitled to both sites,
    /// and each site has a single gateway on the loopback host, one dtls and one quic. That is why
    /// exactly two session lines are awaited after login.
    /// </summary>
    private static object Data => new
    {
        apiVersions = new[] { 1 },
        identityProviders = new object[] { new { id = "11111111-1111-1111-1111-111111111111", name = "local", type = "credentials" } },
        users = new object[] { new { username = "bob", password = "bob-password", provider = "local", sites = new[] { "office", "lab" }, otpSecret = OtpSecret } },
        sites = new object[]
        {
            new { name = "office", id = "44444444-4444-4444-4444-444444444444", gateways = new[] { new { name = "office-gw1", host = "127.0.0.1", vpnProtocol = "dtls", weight = 100 } } },
            new { name = "lab", id = "55555555-5555-5555-5555-555555555555", gateways = new[] { new { name = "lab-gw1", host = "127.0.0.1", vpnProtocol = "quic", weight = 100 } } },
        },
    };

    [Fact]
    public async Task ALoginsSitesConnectAnswerTheirGatewaysRemediesAndGoDownAtLogout()
    {
        using var runner = new ProgramRunner();
        await using var controller = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "controller"), Data);
        using var driver = new VpnDriverStandIn();
        var printed = driver.Printed;
        runner.RunClient("i8-", ui =>
        {
            // Looks up a pending action by its id in a fresh state snapshot; null means it is no
            // longer pending.
            JsonNode? Pending(string id) => ui.State()["pendingActions"]!.AsArray().FirstOrDefault(a => a!["id"]?.GetValue<string>() == id);

            ui.Call("setProvidedUrl", [controller.ProfileUrl("local")]);
            Wait.Until(() => ui.State()["pendingActions"]!.AsArray().Any(a => a!["type"]!.GetValue<string>() == "credentialsLogin"), "the login");
            ui.Call("loginCredentials", ["bob", "bob-password"]);
            Wait.Until(() => ui.State()["connectionStatus"]!.GetValue<string>() == "ConnectedAll", "both sites connected");
            Wait.Until(() => printed.Count(line => line.StartsWith("session ")) == 2, "both gateways' sessions");

            // A message, shown and answered.
            driver.Send("send office display-message {\"message\":\"Hello\",\"actionIdentifier\":\"m1\"}");
            Wait.Until(() => Pending("m1")?["type"]?.GetValue<string>() == "displayMessage", "the message");
            // A null error under the reply's result means the message was answered without a
            // refusal.
            Assert.Null(ui.Call("respondMessage", ["m1"])["result"]!["error"]);
            Wait.Until(() => Pending("m1") == null, "the answered message gone");

            // A second factor: a wrong code is refused, the right one opens the gateway's session anew.
            driver.Send("send lab otp-authentication {\"message\":\"Code?\",\"actionIdentifier\":\"o1\",\"claimSuffix\":\"mfa\",\"providerId\":\"11111111-1111-1111-1111-111111111111\",\"name\":\"local\"}");
            Wait.Until(() => Pending("o1") != null, "the second factor");
            ui.Call("respondMfaCode", ["o1", "000000"]);
            // The wrong code does not remove the action; it stays pending and only gains an
            // errorMessage.
            Wait.Until(() => Pending("o1")?["errorMessage"]?["message"] != null, "the refused code");
            ui.Call("respondMfaCode", ["o1", Totp.Code(OtpSecret, DateTimeOffset.UtcNow)]);
            // The login already granted one lab session, so a count of two proves the right code
            // opened a new one.
            Wait.Until(() => Pending("o1") == null && printed.Count(line => line.StartsWith("session lab granted")) == 2, "the new session of lab");

            // A reason goes back to the gateway.
            driver.Send("send office reason {\"message\":\"Why?\",\"actionIdentifier\":\"r1\",\"claimSuffix\":\"why\",\"providerId\":\"\"}");
            Wait.Until(() => Pending("r1") != null, "the reason request");
            ui.Call("respondReason", ["r1", "Maintenance"]);
            // The driver prints the site, the action id and the reason, so this line shows the
            // answer reached office's gateway.
            Wait.Until(() => printed.Contains("reason office r1 Maintenance"), "the reason at the gateway");

            // A password a gateway asks for goes with the session at logout: an answer then is refused.
            driver.Send("send office password-authentication {\"message\":\"Password?\",\"actionIdentifier\":\"p1\",\"claimSuffix\":\"pw\",\"providerId\":\"11111111-1111-1111-1111-111111111111\",\"name\":\"local\"}");
            Wait.Until(() => Pending("p1") != null, "the password request");
            ui.Call("logout", [""]);
            Wait.Until(() => printed.Contains("undeploy"), "the undeploy");
            // Logout removes the still-open password request from state, and answering it
            // afterwards returns an error.
            Assert.Null(Pending("p1"));
            Assert.NotNull(ui.Call("respondEnterPassword", ["p1", "bob-password"])["result"]!["error"]);
        });
    }
}
