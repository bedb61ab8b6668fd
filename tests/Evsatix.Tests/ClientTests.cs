/*
 * Starts the program's client verb and drives it through its UI pipe, as the UI does. RunUntilQuit
 * does this in order: start the client, connect, run the test's session, send "quit" and wait for
 * the exit. The tests check settings kept across starts, migration of an old config folder, how
 * the log level is chosen, https added to a stored controller host, and that a second client ends
 * while one runs.
 */
using System.Diagnostics;

namespace Evsatix.Tests;

/// <summary>
/// The client verb, driven through its UI pipe as the UI does.
/// </summary>
public class ClientTests
{
    /// <summary>
    /// Same as below, with no extra environment.
    /// </summary>
    private static (string Output, int ExitCode) RunUntilQuit(ProgramRunner runner, Action<UiConnection> session,
        params string[] args) => RunUntilQuit(runner, null, session, args);

    private static (string Output, int ExitCode) RunUntilQuit(ProgramRunner runner, IDictionary<string, string>? environment,
        Action<UiConnection> session, params string[] args)
    {
        // Each run gets its own pipe, "evsatix.ui." plus 32 hex digits.
        var name = Guid.NewGuid().ToString("N");
        using var client = runner.Start(environment, ["client", "-u", name, .. args]);
        // Standard output is read from the start and only collected after the exit.
        var output = client.StandardOutput.ReadToEndAsync();
        try
        {
            using var ui = new UiConnection("evsatix.ui." + name);
            session(ui);
            ui.Send("quit");
            // "quit" must end the client within 20 seconds, or the test fails.
            Assert.True(client.WaitForExit(20000));
        }
        finally
        {
            if (!client.HasExited)
            {
                // A client still running is killed with its process tree, so it does not outlive
                // the test.
                client.Kill(true);
            }
        }

        return (output.Result, client.ExitCode);
    }

    [Fact]
    public void ReadyPushesTheStateAndQuitEndsTheProgram()
    {
        using var runner = new ProgramRunner();
        // A user without a config folder yet.
        var environment = new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = Path.Combine(runner.ConfigFolder, "new-user") };
        // Both runs get the same environment, so the second reads what the first saved.
        var (_, code) = RunUntilQuit(runner, environment, ui =>
        {
            ui.Call("ready");
            var state = ui.LastNotification("currentState")!["params"]!;
            Assert.Equal("Idle", state["connectionStatus"]!.GetValue<string>());
            Assert.False(state["autoSaml"]!.GetValue<bool>());

            ui.Call("setAutoSaml", [true]);
            Assert.True(ui.LastNotification("currentState")!["params"]!["autoSaml"]!.GetValue<bool>());
        });

        // A client ended by "quit" exits with 0.
        Assert.Equal(0, code);
        // The setting is kept for the next start.
        RunUntilQuit(runner, environment, ui =>
        {
            ui.Call("ready");
            Assert.True(ui.LastNotification("currentState")!["params"]!["autoSaml"]!.GetValue<bool>());
        });
    }

    [Fact]
    public void FirstStartMigratesTheOldConfigFolderAndUpgradesItsSettings()
    {
        using var runner = new ProgramRunner();
        // The old layout is Evsatix/<name>_old/<version>/user.config, holding the saved settings
        // AutoSaml and PinCaching, both True.
        var oldFolder = Path.Combine(runner.ConfigFolder, "Evsatix", "Evsatix_SDP_Service_Url_old");
        Directory.CreateDirectory(Path.Combine(oldFolder, "0.9.0.0"));
        File.WriteAllText(Path.Combine(oldFolder, "0.9.0.0", "user.config"), ProgramRunner.UserConfig(("AutoSaml", "True"), ("PinCaching", "True")));

        RunUntilQuit(runner, ui =>
        {
            ui.Call("ready");
            var state = ui.LastNotification("currentState")!["params"]!;
            Assert.True(state["autoSaml"]!.GetValue<bool>());
            Assert.True(state["pinCaching"]!.GetValue<bool>());
        });

        // After the first start the old folder is gone and its values show in the state.
        Assert.False(Directory.Exists(oldFolder));
        Assert.Contains("Apply migration file '1'", runner.ReadLog("log"));
    }

    [Fact]
    public void LogLevelIsTheMoreVerboseOfSavedAndGivenUnlessTheRegistrySetsIt()
    {
        using var runner = new ProgramRunner();
        // A first start writes the settings file of this version; its saved level is then raised.
        RunUntilQuit(runner, _ => { });
        // Single() also asserts that the first start wrote exactly one user.config.
        var configFile = Directory.GetFiles(Path.Combine(runner.ConfigFolder, "Evsatix"), "user.config", SearchOption.AllDirectories).Single();
        // Only the saved LogLevel, Debug, differs from what a plain restart would find.
        File.WriteAllText(configFile, ProgramRunner.UserConfig(("UpgradeRequired", "False"), ("LastMigration", "1"), ("LogLevel", "Debug")));

        // The saved Debug is more verbose than the given info, so Debug lines are printed.
        var (output, _) = RunUntilQuit(runner, ui => ui.Call("ready"), "-c", "-l", "info");
        Assert.Contains("[Debug]", output);

        var registry = Path.Combine(runner.ConfigFolder, "EvsatixHost", "registry");
        Directory.CreateDirectory(registry);
        // With a LogLevel of "Warn" in the registry file, the given debug is ignored and neither
        // Debug nor Info lines appear.
        File.WriteAllText(Path.Combine(registry, "LocalMachine.json"),
            """{ "": { "HKLM\\Software\\\\EvsaTix\\\\\\LogLevel": "Warn" } }""");
        (output, _) = RunUntilQuit(runner, ui => ui.Call("ready"), "-c", "-l", "debug");
        Assert.DoesNotContain("[Debug]", output);
        Assert.DoesNotContain("[Info]", output);
    }

    [Fact]
    public void AStoredControllerHostNameWithoutSchemeIsSetUpAsAnHttpsUrl()
    {
        using var runner = new ProgramRunner();
        RunUntilQuit(runner, _ => { });
        var configFile = Directory.GetFiles(Path.Combine(runner.ConfigFolder, "Evsatix"), "user.config", SearchOption.AllDirectories).Single();
        // "&amp;" is the XML escape of "&" inside user.config, and the stored host has no scheme.
        File.WriteAllText(configFile, ProgramRunner.UserConfig(("UpgradeRequired", "False"), ("LastMigration", "1"),
            ("ControllerUrl", "controller.example/?fingerprint=ab&amp;provider=local")));

        // The setup tries the stored controller (which does not resolve here).
        RunUntilQuit(runner, ui => Wait.Until(() => runner.ReadLog("log").Contains("'https://controller.example/'"), "the stored controller tried"));
    }

    [Fact]
    public void ASecondClientEndsWhileTheFirstRuns()
    {
        using var runner = new ProgramRunner();
        RunUntilQuit(runner, ui =>
        {
            ui.Call("ready");
            // The second client, started while the first runs, exits with 255.
            Assert.Equal(255, runner.Run(null, "client", "-u", "second").ExitCode);
        });
    }
}
