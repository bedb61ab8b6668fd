/*
 * Tests the client's update path both as whole processes and in parts. The process tests start the
 * client and the updater service through ProgramRunner; these talk over pipes in a temporary
 * folder of the test's own, and the tests check the written user.config and the logs read back
 * afterwards. The in-process tests drive VersionUpdateLogic, StatusProvider and the update action
 * handler directly, and TestUpdateLogic records every update state in order. RunClient needs the
 * dictionary that AutoUpdateEnabled returns, because it builds the UI pipe path from its TMPDIR
 * entry. The wait helpers poll against a ten-second deadline rather than waiting on events.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using System.Reflection;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Stratus.WindowsClient.Updater;

namespace Evsatix.Tests;

/// <summary>
/// Client updates: the desktop client's update logic and prompt, the update service it hands the
/// installer to, and the services' own update logic.
/// </summary>
public class ClientUpdateTests
{
    /// <summary>
    /// Key path written into LocalMachine.json by AutoUpdateEnabled. The trailing backslash lets a
    /// value name be appended directly, as in Arp + "AutoUpdateEnabled".
    /// </summary>
    private const string Arp = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\Evsatix\";

    [Fact]
    public void APendingUpdateGoesToTheUpdateServiceAtStartAndOnTheUisAnswerWhichRefusesItUnsigned()
    {
        using var runner = new ProgramRunner();
        var environment = AutoUpdateEnabled(runner);
        // Both the pipe socket files and the download folder of the started processes live under
        // this folder, so the test looks for them here.
        var tmp = environment["TMPDIR"];

        // A first start writes the settings file; then a downloaded installer is left pending.
        RunClient(runner, environment, ui => ui.Call("ready"));
        // The log check further down expects verification of a path under TMPDIR's Evsatix folder,
        // not of this path, so the service checks a file at a location of its own.
        var installer = Path.Combine(runner.ConfigFolder, "EvsatixSetup.exe");
        // Plain text has no signature, so every certificate check of this file must fail.
        File.WriteAllText(installer, "not a signed installer");
        // The settings file is searched for because the test does not fix its folder nesting;
        // Single throws unless the first start wrote exactly one.
        var configFile = Directory.GetFiles(Path.Combine(runner.ConfigFolder, "Evsatix"), "user.config", SearchOption.AllDirectories).Single();
        // The whole file is overwritten, so every setting the next start relies on is given here;
        // the last two mark this file as the pending installer.
        File.WriteAllText(configFile, ProgramRunner.UserConfig(("UpgradeRequired", "False"), ("LastMigration", "1"),
            ("HasPendingVersionUpdate", "True"), ("UpdateExecutableName", installer)));

        // Debug logging is needed for the certificate messages that are counted in the updater log
        // at the end.
        using var service = runner.Start(environment, "updater", "-l", "debug");
        try
        {
            // On Unix, .NET names a pipe's socket file "CoreFxPipe_" plus the pipe name in the
            // temp path. The file appearing therefore shows that the service is listening before
            // the client starts.
            WaitFor(() => File.Exists(Path.Combine(tmp, "CoreFxPipe_evsatix.updater.service")));
            RunClient(runner, environment, ui =>
            {
                // The start handed the pending installer to the service, was refused, and ran on.
                ui.Call("ready");
                // The failed hand-off at start clears the pending flag, yet the client keeps
                // running and answers the UI.
                Assert.False(ui.LastNotification("currentState")!["params"]!["hasPendingVersionUpdate"]!.GetValue<bool>());

                // The UI's answer to the prompt triggers a second hand-off, which is refused the
                // same way.
                var reply = ui.Call("respondClientUpdate");
                Assert.False(reply["result"]!["result"]!.GetValue<bool>());
                Assert.Equal("The client update could not be started.", reply["result"]!["error"]!.GetValue<string>());
                // The same error text shows up both in the call's reply and in the updateClient
                // part of the next state notification.
                var updateClient = ui.LastNotification("currentState")!["params"]!["updateClient"]!;
                Assert.True(updateClient["hasError"]!.GetValue<bool>());
                Assert.False(updateClient["isClientUpdating"]!.GetValue<bool>());
                Assert.Equal("The client update could not be started.", updateClient["errorMessage"]!.GetValue<string>());
            });
        }
        finally
        {
            // This sends SIGTERM rather than the SIGKILL that Process.Kill uses, so the service
            // gets to stop on its own; the wait that follows is bounded at ten seconds.
            Process.Start("kill", ["-TERM", service.Id.ToString()]).WaitForExit();
            service.WaitForExit(10000);
        }

        var updaterLog = runner.ReadLog("updater");
        // Two verifications: one from the hand-off at start and one from respondClientUpdate. Each
        // is refused, and each refusal reaches the client's own "log".
        Assert.Equal(2, CountOf(updaterLog, $"Verifying certificate of '{Path.Combine(tmp, "Evsatix")}"));
        Assert.Equal(2, CountOf(updaterLog, "Certificate could not be verified"));
        Assert.Equal(2, CountOf(runner.ReadLog("log"), "Update service could not start the installer"));
    }

    [Fact]
    public async Task AVersionTheControllerOffersIsDownloadedAtLoginAndRefusedUnsigned()
    {
        using var runner = new ProgramRunner();
        var environment = AutoUpdateEnabled(runner);
        // The controller serves files from this folder, so the offered installer name below must
        // exist here.
        var controllerFolder = Directory.CreateDirectory(Path.Combine(runner.ConfigFolder, "controller")).FullName;
        File.WriteAllText(Path.Combine(controllerFolder, "EvsatixSetup-99.exe"), "not a signed installer");
        var data = JsonSerializer.SerializeToNode(ControllerStandIn.BobAtTheOffice)!;
        data["clientUpdate"] = new JsonObject { ["version"] = "99.0.0.0", ["installer"] = "EvsatixSetup-99.exe" };
        await using var controller = await ControllerStandIn.StartAsync(controllerFolder, data);

        RunClient(runner, environment, ui =>
        {
            ui.Call("setProvidedUrl", [controller.ProfileUrl("local")]);
            // A pending credentialsLogin action shows that the profile was accepted and the login
            // can be sent.
            Wait.Until(() => ui.State()["pendingActions"]!.AsArray().Any(a => a!["type"]!.GetValue<string>() == "credentialsLogin"), "the login");
            ui.Call("loginCredentials", ["bob", "bob-password"]);
            // The verification runs in the background after the download, so the test waits for
            // its log line.
            Wait.Until(() => runner.ReadLog("log").Contains("could not be verified"), "the check of the download");

            var state = ui.State();
            // A refused download must leave neither a prompt nor the pending flag.
            Assert.DoesNotContain(state["pendingActions"]!.AsArray(), a => a!["type"]!.GetValue<string>() == "clientNewUpdate");
            Assert.False(state["hasPendingVersionUpdate"]!.GetValue<bool>());
        });
        // After the client has quit, the download still sits in TMPDIR's Evsatix folder under its
        // own name, with the bytes unchanged.
        Assert.Equal("not a signed installer", File.ReadAllText(Path.Combine(environment["TMPDIR"], "Evsatix", "EvsatixSetup-99.exe")));
    }

    [Fact]
    public async Task AnOfferedNewerVersionIsDownloadedAndBecomesTheUpdateAction()
    {
        using var server = new FileServer();
        using var folder = new TempFolder();
        // The verifier accepts every file, so a finished download always counts as complete.
        var logic = new TestUpdateLogic(folder.Path, _ => true);
        var statusProvider = CreateStatusProvider(logic, "2.1.0.0");

        // Not newer than the running version, or no version: nothing is downloaded.
        foreach (var version in new[] { "2.1", "2.0.9.9", "next" })
        {
            await statusProvider.OfferClientUpdateAsync(new ClientUpdateContract { Version = version, DownloadUrl = server.Url("old.exe") });
        }

        // No state at all shows that not even a download was started.
        Assert.Empty(logic.States);

        await statusProvider.OfferClientUpdateAsync(new ClientUpdateContract { Version = "2.1.0.1", DownloadUrl = server.Url("EvsatixSetup-2.0.exe") });
        // The download runs in the background, so the action appears only later.
        await WaitForAsync(() => statusProvider.GetPendingConsumerActions().Count > 0);
        var action = Assert.IsType<NewClientUpdateAction>(Assert.Single(statusProvider.GetPendingConsumerActions()));
        // The UI answers by id, so the lookup must give back the very same instance.
        Assert.Same(action, statusProvider.GetUserActionFromId(action.Id));
        // As the UI gets it in the current state.
        var shown = Assert.Single(CurrentStateView.From(statusProvider).PendingActions);
        Assert.Equal("clientNewUpdate", shown.GetProperty("type").GetString());
        Assert.Equal(server.Url("EvsatixSetup-2.0.exe"), shown.GetProperty("updateLink").GetString());
        Assert.True(shown.GetProperty("isInformed").GetBoolean());
        Assert.True(statusProvider.HasPendingVersionUpdate);

        // Exactly Downloading and then Complete: no state is repeated and none is skipped.
        Assert.Equal(new[] { UpdateClientState.Downloading, UpdateClientState.Complete }, logic.States);
        // The installer is saved in the folder given to the logic, under the file name from the
        // URL.
        Assert.Equal(Path.Combine(folder.Path, "EvsatixSetup-2.0.exe"), logic.Installer);
        Assert.Equal("installer bytes", File.ReadAllText(logic.Installer!));
    }

    [Fact]
    public async Task AnUnverifiedOrFailedDownloadIsAnErrorWithoutPendingUpdateOrAction()
    {
        using var server = new FileServer();
        using var folder = new TempFolder();
        // The verifier refuses every file, so even a download that succeeds ends in Error.
        var logic = new TestUpdateLogic(folder.Path, _ => false);
        var statusProvider = CreateStatusProvider(logic, "1.0.0.0");

        // True means the trigger was accepted, not that the download worked.
        Assert.True(await logic.TriggerVersionUpdateAsync(server.Url("EvsatixSetup-2.0.exe"), false));
        // Waiting for the first pair before the second trigger keeps the four states in a fixed
        // order.
        await WaitForAsync(() => logic.States.Count == 2);
        // The server answers 404 below /files/missing/, so this download itself fails.
        Assert.True(await logic.TriggerVersionUpdateAsync(server.Url("missing/EvsatixSetup-3.0.exe"), false));
        await WaitForAsync(() => logic.States.Count == 4);

        Assert.Equal(new[] { UpdateClientState.Downloading, UpdateClientState.Error, UpdateClientState.Downloading, UpdateClientState.Error },
            logic.States);
        // Neither kind of failure leaves a pending update, a recorded installer or an action.
        Assert.False(logic.HasPendingVersionUpdate());
        Assert.Null(logic.Installer);
        Assert.Empty(statusProvider.GetPendingConsumerActions());
    }

    [Fact]
    public async Task UpdateStatesBeforeTheFirstCompleteAreOnlyLoggedAndLaterOnesChangeTheSameAction()
    {
        // The handler gets the life cycle logic it is registered with, so it can add and look up
        // its own actions there.
        var actions = new UserActionLifeCycleLogic();
        actions.AddHandler(new UpdateClientHandler(actions));
        var starts = 0;
        // Counts how often the update is really started. Success with no error is reported every
        // time, so the count alone shows whether the start was reached.
        StartUpdatingDelegate start = (out ErrorMessage error) => { starts++; error = null!; return true; };
        // Wraps a state and link the way the update logic reports them, with the counting start
        // delegate attached.
        Task Consume(UpdateClientState state, string link) =>
            actions.ConsumeAsync(new UpdateClientConsumable(new UpdateClientResult { State = state, UpdateLink = link, StartUpdateAction = start }));

        // Downloading and Error before any Complete create no action.
        await Consume(UpdateClientState.Downloading, "https://a/1.exe");
        await Consume(UpdateClientState.Error, "https://a/1.exe");
        Assert.Empty(actions.GetPendingUserActions());
        // An answer to an update action this handler did not make is not its to start.
        await actions.ProcessAsync(new NewClientUpdateAction());
        // The action passed in was never handed out by the handler, so the start is not called.
        Assert.Equal(0, starts);

        // The first Complete is what creates the prompt.
        await Consume(UpdateClientState.Complete, "https://a/1.exe");
        var action = Assert.IsType<NewClientUpdateAction>(Assert.Single(actions.GetPendingUserActions()));
        // Later states change the existing action in place instead of adding a new one:
        // Downloading sets IsDownloading and Error clears it.
        await Consume(UpdateClientState.Downloading, "https://a/2.exe");
        Assert.True(action.IsDownloading);
        await Consume(UpdateClientState.Error, "https://a/2.exe");
        Assert.False(action.IsDownloading);
        // A later result without a link keeps the link shown; one with a link replaces it.
        await Consume(UpdateClientState.Complete, "");
        Assert.Equal("https://a/1.exe", action.UpdateLink);
        await Consume(UpdateClientState.Complete, "https://a/2.exe");
        // A second Complete keeps a single action and only updates its link.
        Assert.Same(action, Assert.Single(actions.GetPendingUserActions()));
        Assert.Equal("https://a/2.exe", action.UpdateLink);

        // An answer that starts the update clears the prompt.
        await actions.ProcessAsync(action);
        // The start ran exactly once. It cleared both the informed flag and the error shown on the
        // action.
        Assert.Equal(1, starts);
        Assert.False(action.IsInformed);
        Assert.Null(action.ErrorMessage);
    }

    [Fact]
    public async Task TheServiceUpdateLogicNeverRunsAnUnsignedInstallerAndTakesTheNextTrigger()
    {
        // An executable left in the download folder is what the download of its name gives.
        var name = $"evsatix-update-test-{Guid.NewGuid():N}.sh";
        var installer = Path.Combine(Path.GetTempPath(), name);
        // This file exists only if the script is ever run.
        var marker = installer + ".ran";
        // A shell script that only creates the marker.
        File.WriteAllText(installer, $"#!/bin/sh\ntouch '{marker}'\n");
        // With the execute bit set, a run attempt would succeed, so a missing marker proves that
        // no run was attempted.
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var logic = new WindowsHeadlessVersionUpdateLogic();
            // The URL's file name is the script's name, so the file that is checked is the script
            // already present in the temp path.
            Assert.True(await logic.TriggerVersionUpdateAsync($"http://127.0.0.1:9/{name}", false));
            // The refused installer frees the logic for the next trigger.
            await WaitForAsync(async () => await logic.TriggerVersionUpdateAsync($"http://127.0.0.1:9/{name}", false));

            // Starting still fails after both triggers, because no verified installer was ever
            // kept.
            var (started, error) = await logic.StartUpdatingAsync();
            Assert.False(started);
            Assert.Equal("The client update could not be started.", error?.Message);
            // Besides the refusal, the script must not have run.
            Assert.False(File.Exists(marker));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so the cleanup works whether or not
            // the marker was made.
            File.Delete(installer);
            File.Delete(marker);
        }
    }

    /// <summary>
    /// The status provider as the logic factory makes it, without sessions, storage or a
    /// controller; the running client's version is given.
    /// </summary>
    private static StatusProvider CreateStatusProvider(IVersionUpdateLogic logic, string clientVersion)
    {
        var settings = new TestSettings();
        // Every call on this storage answers null, which Answering turns into the default for
        // value-type results.
        var secureStorage = Stand<ISecureStorage>((_, _) => null);
        // Only GetClientVersion gets an answer; that answer is the version the offers are compared
        // against.
        var systemInformation = Stand<ISystemInformationProvider>((method, _) =>
            method.Name == nameof(ISystemInformationProvider.GetClientVersion) ? clientVersion : null);
        var sessionCollection = new SessionCollection();
        var setup = new Setup(secureStorage, settings, sessionCollection);
        // A delegate that throws makes any code path that calls it fail the test.
        var setupLogic = new SetupLogic(setup, settings, () => throw new InvalidOperationException());
        return new StatusProvider(setupLogic, new LogPackageHandler(Path.GetTempPath()), settings, secureStorage, systemInformation,
            logic, new AppSettings(ClientType.Desktop, setup), sessionCollection);
    }

    /// <summary>
    /// Builds a proxy of interface T whose every call is routed to answer with the method and its
    /// arguments.
    /// </summary>
    private static T Stand<T>(Func<MethodInfo, object?[]?, object?> answer) where T : class
    {
        // DispatchProxy.Create needs T to be an interface and the proxy class to be non-sealed
        // with a parameterless constructor. This is why Answering is a public, unsealed class.
        var proxy = DispatchProxy.Create<T, Answering>();
        ((Answering)(object)proxy).Answer = answer;
        return proxy;
    }

    public class Answering : DispatchProxy
    {
        public Func<MethodInfo, object?[]?, object?> Answer { get; set; } = (_, _) => null;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var value = Answer(targetMethod!, args);
            var type = targetMethod!.ReturnType;
            // A null answer becomes the default for value-type returns: a bool method answered
            // with null returns false instead of failing on unboxing. Void is left out because it
            // cannot be created.
            return value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }

    private static Task WaitForAsync(Func<bool> condition) => WaitForAsync(() => Task.FromResult(condition()));

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // The condition is tried at once, and then every 50 ms until it holds. The assertion fails
        // only once ten seconds have passed without it holding.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Blocks the calling thread on the async poll.
    /// </summary>
    private static void WaitFor(Func<bool> condition) => WaitForAsync(condition).GetAwaiter().GetResult();

    /// <summary>
    /// Counts non-overlapping occurrences from the length lost by removing them. Example: text
    /// "abab" and part "ab" give (4 - 0) / 2 = 2.
    /// </summary>
    private static int CountOf(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    /// <summary>
    /// The client with auto-update on (as the installer sets it), its pipes, single-instance lock
    /// and downloads in a temporary folder of the test's own.
    /// </summary>
    private static Dictionary<string, string> AutoUpdateEnabled(ProgramRunner runner)
    {
        // The registry is read from JSON files under the config folder, one per hive.
        var registry = Directory.CreateDirectory(Path.Combine(runner.ConfigFolder, "EvsatixHost", "registry")).FullName;
        File.WriteAllText(Path.Combine(registry, "LocalMachine.json"),
            JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>> { [""] = new() { [Arp] = "installed", [Arp + "AutoUpdateEnabled"] = "1" } }));
        // .NET reads TMPDIR for Path.GetTempPath on Unix, so the started processes put their pipes
        // and downloads in this folder.
        return new Dictionary<string, string> { ["TMPDIR"] = Directory.CreateDirectory(Path.Combine(runner.ConfigFolder, "t")).FullName };
    }

    private static void RunClient(ProgramRunner runner, IDictionary<string, string> environment, Action<UiConnection> session)
    {
        // A short random name goes both into the -u argument and into the UI pipe name, so each
        // client gets its own pipe.
        var name = Guid.NewGuid().ToString("N")[..8];
        using var client = runner.StartInOwnSession(environment, "client", "-u", name);
        try
        {
            using (var ui = new UiConnection(Path.Combine(environment["TMPDIR"], "CoreFxPipe_evsatix.ui." + name)))
            {
                session(ui);
                // Sending quit after the session makes the client exit on its own, which is then
                // asserted within twenty seconds.
                ui.Send("quit");
            }

            Assert.True(client.WaitForExit(20000));
        }
        finally
        {
            // If the session threw or the client did not exit in time, the whole process tree is
            // killed so that nothing outlives the test.
            if (!client.HasExited)
            {
                client.Kill(true);
            }
        }
    }

    /// <summary>
    /// The update logic with the desktop client's hooks in the test's hands.
    /// </summary>
    private sealed class TestUpdateLogic : VersionUpdateLogic
    {
        private readonly Func<string, bool> _verify;

        public TestUpdateLogic(string folder, Func<string, bool> verify) : base(new TestSettings(), folder)
        {
            _verify = verify;
            // Records each reported state. The lock is needed because downloads report from
            // background work while the test reads States.
            UpdateStateChangedAsync += result =>
            {
                lock (States)
                {
                    States.Add(result.State);
                }

                return Task.CompletedTask;
            };
        }

        public List<UpdateClientState> States { get; } = new();

        public string? Installer { get; private set; }

        /// <summary>
        /// Starting always succeeds, so only the download and verify path is under test.
        /// </summary>
        public override Task<(bool, ErrorMessage?)> StartUpdatingAsync() => Task.FromResult<(bool, ErrorMessage?)>((true, null));

        /// <summary>
        /// Every trigger is accepted, so a download always begins.
        /// </summary>
        protected override bool OnTriggerUpdate(string url) => true;

        /// <summary>
        /// Keeps the path of the completed download so the tests can read it.
        /// </summary>
        protected override void OnDownloadComplete(string filePath) => Installer = filePath;

        protected override bool VerifyInstaller(string filePath) => _verify(filePath);
    }

    private sealed class TestSettings : ISettingsManager
    {
        public bool IsService => false;
        public string Profile { get; set; } = "";
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool PinCaching { get; set; }
        public bool NoIntroMessage { get; set; }
        public bool HasUserApproval { get; set; }
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; } = [];
        public List<string>? DefaultProfiles => null;
        public Uri? ControllerUrl => null;
        public TimeoutSettings TimeoutSettings => new(10, 10, 10, 10, 10, 10);
        public bool HasPendingVersionUpdate { get; set; }

        public void Wipe()
        {
        }
    }

    private sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh folder, which is deleted recursively with everything in it on
        /// dispose.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("evsatix-update-").FullName;

        public void Dispose() => Directory.Delete(Path, true);
    }

    /// <summary>
    /// Serves "installer bytes" for any path below /files/ but one under /files/missing/.
    /// </summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port;

        public FileServer()
        {
            // Listening on port 0 lets the system pick a free port. The port is read, then
            // released for HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/files/");
            _listener.Start();
            // Runs the serve loop in the background; Dispose stops it by closing the listener.
            _ = Task.Run(ServeAsync);
        }

        public string Url(string file) => $"http://127.0.0.1:{_port}/files/{file}";

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // After Close, GetContextAsync throws, and that ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Disposing the response sends it, so the 404 goes out with an empty body even
                // after continue.
                using var response = context.Response;
                if (context.Request.Url!.AbsolutePath.StartsWith("/files/missing/"))
                {
                    response.StatusCode = 404;
                    continue;
                }

                // Every other path gets the same body, which the tests compare with what was
                // saved.
                var body = "installer bytes"u8.ToArray();
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
        }

        public void Dispose() => _listener.Close();
    }
}
