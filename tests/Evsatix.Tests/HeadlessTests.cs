namespace Evsatix.Tests;

/// <summary>
/// The headless service started through the program, configured and asked with the configurator
/// verb over its service pipe. Both run with a temporary folder of the test's own, which holds
/// their pipes.
/// </summary>
public sealed class HeadlessTests : IDisposable
{
    private const string ProfileLink = "https://127.0.0.1:9/?provider=corp";

    private readonly ProgramRunner _runner = new();
    private readonly Dictionary<string, string> _environment;

    public HeadlessTests()
    {
        _environment = new Dictionary<string, string> { ["TMPDIR"] = _runner.ConfigFolder };
    }

    public void Dispose() => _runner.Dispose();

    private (int ExitCode, string Output) Configurator(params string[] args) =>
        _runner.Run(_environment, ["configurator", .. args]);

    private static string Sections(params string[] lines) => string.Join(Environment.NewLine, ["", .. lines, ""]);

    private bool UpdaterPipeExists => File.Exists(Path.Combine(_runner.ConfigFolder, "CoreFxPipe_evsatix.updater.service"));

    /// <summary>
    /// Runs the service while the body runs, then ends it with SIGTERM; returns its exit code.
    /// </summary>
    private int WithService(string logLevel, Action body) => _runner.WithService(_environment, ["headless", "-l", logLevel], body);

    private static T Eventually<T>(Func<T> attempt, Func<T, bool> done) => Wait.Latest(attempt, done, 10);

    private void SetRegistry(string name, int value)
    {
        var registry = Path.Combine(_runner.ConfigFolder, "EvsatixHost", "registry");
        Directory.CreateDirectory(registry);
        File.WriteAllText(Path.Combine(registry, "LocalMachine.json"),
            $$"""{ "": { "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Evsatix\\{{name}}": {{value}} } }""");
    }

    [Fact]
    public void TheConfiguratorSetsGetsAndResetsTheRunningService()
    {
        var exitCode = WithService("debug", () =>
        {
            Assert.Equal((0, Sections("[  CURRENT CONFIG  ]", "- No profile link is configured.",
                "- No credentials or certificate are configured.")), Configurator("get", "-c"));
            // Unconfigured, the setup reports its error (78); details list the sites of no session.
            Assert.Equal((78, Sections("[  STATUS  ]", "Idle", "", "[  ERRORS  ]", "- No profiles configured.")),
                Eventually(() => Configurator("get", "-d"), result => result.ExitCode == 78));

            Assert.Equal((0, Sections("[  SUCCESS  ]", $"- Profile link set to {ProfileLink}", "- Credentials set for user bob")),
                Configurator("set", "-o", ProfileLink, "-u", "bob", "-p", "secret"));
            Assert.Equal((0, Sections("[  CURRENT CONFIG  ]", $"- Profile link: {ProfileLink}", "- Username: bob")),
                Configurator("get", "-c"));
            // The new configuration was reloaded: the setup's old error gave way to the controller's,
            // which listens nowhere.
            var status = Eventually(() => Configurator("get", "-s"), result => result.Output.Contains("Connection to"));
            Assert.Equal(78, status.ExitCode);
            Assert.DoesNotContain("No profiles configured.", status.Output);

            Assert.Equal((0, Sections("[  SUCCESS  ]", "- Operation completed successfully.")), Configurator("reset", "-s"));
            Assert.Equal((0, Sections("[  SUCCESS  ]", "- Operation completed successfully.")), Configurator("reset", "-c"));
            Assert.Equal((0, Sections("[  CURRENT CONFIG  ]", "- No profile link is configured.",
                "- No credentials or certificate are configured.")), Configurator("get", "-c"));
            // Only details list the sites, here of no session.
            Assert.Contains("\"siteDetails\": []", Configurator("get", "-d", "--json").Output);
            Assert.Contains("\"siteDetails\": null", Configurator("get", "-s", "--json").Output);
            Assert.False(UpdaterPipeExists);
        });

        Assert.Equal(0, exitCode);
        var log = _runner.ReadLog("service");
        Assert.Contains("Received configuration.", log);
        Assert.Contains("Stopping service 'Evsatix SDP Client Service'.", log);
    }

    [Fact]
    public void EachValueSentIsAnsweredAndOnlyValidOnesAreStored()
    {
        WithService("info", () =>
        {
            var (code, output) = Configurator("set", "-o", "controller.example.com", "-u", "bob", "-l", "verbose",
                "-a", Path.Combine(_runner.ConfigFolder, "missing.p12"), "-m", "device");
            // Failures are printed, yet the answer has no errors section.
            Assert.Equal(0, code);
            Assert.Equal(Sections("[  FAILURE  ]",
                "- Profile link 'controller.example.com' not set: The controller URL is not valid.",
                "- Log level 'verbose' is not one of: Dump, Trace, Debug, Info, Warn, Error, Fatal, None",
                "- Credentials not set: both a username (-u) and a password (-p) are needed.",
                "- Certificate 'device' is not in the Local Computer store. Available certificates: none"), output);

            // The certificate file is tried when no Local Computer certificate is named.
            (code, output) = Configurator("set", "-o", "127.0.0.1:9/?provider=corp", "-l", "debug",
                "-a", Path.Combine(_runner.ConfigFolder, "missing.p12"), "-b", "pin");
            Assert.Equal(0, code);
            Assert.StartsWith(string.Join(Environment.NewLine, "", "[  SUCCESS  ]", "- Profile link set to 127.0.0.1:9/?provider=corp",
                "- Log level set to Debug", "", "[  FAILURE  ]", "- Authentication certificate not set: Could not find file"), output);

            // A bare host is kept as https.
            Assert.Equal((0, Sections("[  CURRENT CONFIG  ]", "- Profile link: https://127.0.0.1:9/?provider=corp",
                "- No credentials or certificate are configured.")), Configurator("get", "-c"));
            Assert.Equal((0, Sections("[  FAILURE  ]", "- No valid configuration option provided.")), Configurator("set", "-b", "pin"));
        });

        // The level set applies at once.
        var log = _runner.ReadLog("service");
        Assert.Contains("[Debug]", log[log.IndexOf("Log level set", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void AlwaysOnServiceAlsoServesTheUpdater()
    {
        SetRegistry("FlagAlwaysOn", 1);
        WithService("info", () =>
        {
            Assert.Equal(0, Configurator("get", "-c").ExitCode);
            Assert.True(UpdaterPipeExists);
        });

        Assert.Contains("Running in Always-On mode.", _runner.ReadLog("service"));
    }
}
