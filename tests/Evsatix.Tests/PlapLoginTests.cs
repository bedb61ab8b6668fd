using System.Text.Json.Nodes;
using Evsatix.Stubs.Controller;
using Shared.Client.Resources;

namespace Evsatix.Tests;

/// <summary>
/// The pre-logon service configured with the controller stand-in's profile and logging in through
/// it, with the VPN driver stand-in on a pipe of the test's own; then the session of the user it
/// logged in gets the UI, whose pipe the claims are collected through as that user.
/// </summary>
public sealed partial class PlapTests
{
    private const string OtpSecret = "JBSWY3DPEHPK3PXP";

    private string Initialized(string user)
    {
        Status("request-initialize", User(user));
        return Eventually(() => Status("check-initialize", User(user)), status => status == "Initialized")!;
    }

    private JsonNode LoginStatus(string status)
    {
        var contract = Eventually(() => Call("get-login-status")!, contract => contract["status"]!.GetValue<string>() == status);
        Assert.Equal(status, contract["status"]!.GetValue<string>());
        return contract;
    }

    [Fact]
    public async Task TheLogonScreenLogsInThroughTheControllerAndTheUsersUiPipeCarriesItsClaims()
    {
        var user = Environment.UserName;
        await using var controller = await ControllerStandIn.StartAsync(Path.Combine(_runner.ConfigFolder, "controller"), new
        {
            apiVersions = new[] { 1 },
            identityProviders = new object[] { new { id = "11111111-1111-1111-1111-111111111111", name = "local", type = "credentials" } },
            users = new object[]
            {
                new { username = user, password = "right", provider = "local", sites = new[] { "office" } },
                new { username = "carol", password = "carol-password", provider = "local", sites = new[] { "office" }, onBoarding = "secret", otpSecret = OtpSecret },
            },
            sites = new object[]
            {
                new { name = "office", id = "44444444-4444-4444-4444-444444444444", gateways = new[] { new { name = "office-gw1", host = "127.0.0.1", vpnProtocol = "dtls", weight = 100 } } },
            },
        });
        var driver = new VpnDriverStandIn(_runner.ConfigFolder);
        // The UI stays a while, as a user's would.
        Script("ui.sh", $"export XDG_CONFIG_HOME='{_runner.ConfigFolder}' TMPDIR='{_runner.ConfigFolder}'\n" +
                        $"exec '{UiStandIn}' \"$@\" ready \"wait 2000\" > '{_uiOutput}' 2>&1");
        try
        {
            WithService("plap", () =>
            {
                Assert.Equal(0, _runner.Run(_environment, "configurator", "set", "-o", controller.ProfileUrl("local")).ExitCode);
                Assert.Equal(true, Success("check-config"));

                // A wrong password ends in the controller's refusal.
                Assert.Equal("Initialized", Initialized(user));
                Assert.Equal(true, Success("request-login", Login(user, "wrong")));
                Assert.Equal(DisplayMessages.LoginFailed + ".", LoginStatus("Error")["error"]!.GetValue<string>());

                // A new device's user passes the second factor the controller asks for.
                Assert.Equal("Initialized", Initialized("carol"));
                Assert.Equal(true, Success("request-login", Login("carol", "carol-password")));
                Assert.Equal(OtpSecret, LoginStatus("OnboardingRequired")["onboardingSecret"]!.GetValue<string>());
                Assert.Equal(true, Success("request-onboarding", new JsonObject { ["pin"] = Totp.Code(OtpSecret, DateTimeOffset.UtcNow) }));
                LoginStatus("Success");
                Success("request-logout");
                Assert.NotEqual("Success", Eventually(() => Status("get-login-status"), status => status != "Success"));

                Assert.Equal("Initialized", Initialized(user));
                Assert.Equal(true, Success("request-login", Login(user, "right")));
                LoginStatus("Success");
                Session(7);
                // Logged in (the service's setup passes may have the sites down for a moment).
                Assert.Contains("\"connectionStatus\":\"Connected", Eventually(() => ReadIfExists(_uiOutput), text => text.Contains("\"result\"")));
                Assert.Contains("Running impersonation on client stream",
                    Eventually(() => _runner.ReadLog("service"), log => log.Contains("Running impersonation on client stream")));
            });
        }
        finally
        {
            driver.Dispose();
        }
    }
}
