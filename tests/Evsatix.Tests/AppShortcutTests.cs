namespace Evsatix.Tests;

/// <summary>
/// An app a site's gateway offers (through the VPN driver stand-in on "evsatixdriver"), shown to
/// the UI and launched from it.
/// </summary>
public class AppShortcutTests
{
    [Fact]
    public async Task AGatewaysAppTriggeredFromTheUiIsOpenedAsAWeblink()
    {
        using var runner = new ProgramRunner();
        await using var controller = await ControllerStandIn.StartAsync(Path.Combine(runner.ConfigFolder, "controller"), ControllerStandIn.BobAtTheOffice);
        using var driver = new VpnDriverStandIn();
        var printed = driver.Printed;
        runner.RunClient("r3a-", ui =>
        {
            ui.Call("setProvidedUrl", [controller.ProfileUrl("local")]);
            Wait.Until(() => ui.State()["pendingActions"]!.AsArray().Any(a => a!["type"]!.GetValue<string>() == "credentialsLogin"), "the login");
            ui.Call("loginCredentials", ["bob", "bob-password"]);
            // The app update is sent only once the driver has printed the office session grant.
            Wait.Until(() => printed.Any(line => line.StartsWith("session office granted")), "the gateway's session");

            // The site named in this notify line, "office", comes back as the launch's "source"
            // below.
            driver.Send("notify office app-update {\"apps\":{\"wiki\":{\"url\":\"https://wiki.office.example/\"}}}");
            Wait.Until(() => ui.State()["appShortcuts"]?["apps"]?.AsArray().Count == 1, "the app in the state");
            // "mail" was never offered, so it is answered with this error rather than launched.
            Assert.Equal("No app 'mail'.", ui.Call("appTriggered", ["mail"])["result"]!["error"]!.GetValue<string>());

            Assert.Null(ui.Call("appTriggered", ["wiki"])["result"]!["error"]);
            // The test polls until the launched list holds one entry before it reads the weblink
            // notification and compares the whole list.
            Wait.Until(() => ui.State()["appShortcuts"]!["launched"]!.AsArray().Count == 1, "the launch");
            Assert.Equal("https://wiki.office.example/", ui.LastNotification("weblink")!["params"]!["url"]!.GetValue<string>());
            Assert.Equal("""[{"uri":"https://wiki.office.example/","source":"office","succeeded":true}]""",
                ui.State()["appShortcuts"]!["launched"]!.ToJsonString());
            // Launched, it is no longer triggered: there is nothing to cancel.
            Assert.NotNull(ui.Call("appCancelled", [])["result"]!["error"]);
        });
    }
}
