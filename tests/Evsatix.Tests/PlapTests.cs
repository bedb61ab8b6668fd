using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Evsatix.Tests;

/// <summary>
/// The pre-logon service started through the program, asked by the logon screen's JSON-RPC calls
/// on its service pipe, configured with the configurator verb, and told of desktop sessions
/// through session files of the test's own. The programs it starts as the session's user are
/// scripts that run the program and the UI stand-in with the test's folders.
/// </summary>
public sealed partial class PlapTests : IDisposable
{
    private const string Arp = @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Evsatix\";

    private readonly ProgramRunner _runner = new();
    private readonly Dictionary<string, string> _environment;
    private readonly string _sessions;
    private readonly string _uiArguments;
    private readonly string _uiOutput;

    public PlapTests()
    {
        var folder = _runner.ConfigFolder;
        _sessions = Path.Combine(folder, "sessions");
        var seats = Path.Combine(folder, "seats");
        Directory.CreateDirectory(_sessions);
        Directory.CreateDirectory(seats);
        File.WriteAllText(Path.Combine(seats, "seat0"), "ACTIVE=7\n");
        _uiArguments = Path.Combine(folder, "ui-arguments");
        _uiOutput = Path.Combine(folder, "ui-output");
        _environment = new Dictionary<string, string>
        {
            ["TMPDIR"] = folder,
            ["EVSATIX_SESSIONS_DIR"] = _sessions,
            ["EVSATIX_SEATS_DIR"] = seats,
        };

        // The session's programs start with the user's own environment, so the scripts set the
        // test's folders again.
        var exports = $"export XDG_CONFIG_HOME='{folder}' TMPDIR='{folder}'";
        var service = Script("service.sh", $"{exports}\nexec '{Path.Combine(AppContext.BaseDirectory, "Evsatix")}' \"$@\"");
        var ui = Script("ui.sh", $"{exports}\necho \"$@\" > '{_uiArguments}'\nexec '{UiStandIn}' \"$@\" ready > '{_uiOutput}' 2>&1");

        var registry = Path.Combine(folder, "EvsatixHost", "registry");
        Directory.CreateDirectory(registry);
        File.WriteAllText(Path.Combine(registry, "LocalMachine.json"), new JsonObject
        {
            [""] = new JsonObject
            {
                [Arp + "FlagPlap"] = "1",
                [Arp + "ExecutableServiceLocation"] = service,
                [Arp + "ExecutableLocation"] = ui,
            }
        }.ToJsonString());
    }

    public void Dispose() => _runner.Dispose();

    /// <summary>
    /// The UI stand-in as this build made it.
    /// </summary>
    private static string UiStandIn
    {
        get
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var root = output;
            while (!File.Exists(Path.Combine(root.FullName, "Evsatix.sln")))
            {
                root = root.Parent!;
            }

            return Path.Combine(root.FullName, "stubs", "Ui", "bin", output.Parent!.Name, output.Name, "EvsatixUi");
        }
    }

    private string Script(string name, string body)
    {
        var path = Path.Combine(_runner.ConfigFolder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                   UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                                   UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        return path;
    }

    private static string UserId => File.ReadLines("/proc/self/status").First(line => line.StartsWith("Uid:"))
        .Split('\t', StringSplitOptions.RemoveEmptyEntries)[2];

    /// <summary>
    /// A desktop session of this test's user starts (or, with logon false, ends).
    /// </summary>
    private void Session(int id, bool logon = true, string? user = null, string? userId = null)
    {
        var path = Path.Combine(_sessions, id.ToString());
        if (logon)
        {
            File.WriteAllText(path, $"UID={userId ?? UserId}\nUSER={user ?? Environment.UserName}\nSTATE=active\nDISPLAY=:99\n");
        }
        else
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// One JSON-RPC call on the service pipe, as the logon screen makes it; the result.
    /// </summary>
    private JsonNode? Call(string method, JsonObject? parameters = null)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        socket.Connect(new UnixDomainSocketEndPoint(Path.Combine(_runner.ConfigFolder, "CoreFxPipe_evsatix.plap.service")));
        using var stream = new NetworkStream(socket);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        stream.Write(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"));
        var reply = JsonNode.Parse(reader.ReadLine()!)!;
        Assert.Null(reply["error"]);
        return reply["result"];
    }

    private static JsonObject Login(string user, string password = "secret") =>
        new() { ["username"] = user, ["domain"] = Environment.MachineName, ["password"] = password };

    private static JsonObject User(string user) => new() { ["username"] = user, ["domain"] = Environment.MachineName };

    private bool? Success(string method, JsonObject? parameters = null) => Call(method, parameters)?["success"]?.GetValue<bool>();

    private string? Status(string method, JsonObject? parameters = null) => Call(method, parameters)?["status"]?.GetValue<string>();

    /// <summary>
    /// Runs the service while the body runs, then ends it with SIGTERM; returns its exit code.
    /// </summary>
    private int WithService(string verb, Action body) => _runner.WithService(_environment, [verb, "-l", "debug"], () =>
    {
        Eventually(() => File.Exists(Path.Combine(_runner.ConfigFolder, "CoreFxPipe_evsatix.plap.service")), done => done);
        body();
    });

    private static T Eventually<T>(Func<T> attempt, Func<T, bool> done) => Wait.Latest(attempt, done, 15);

    private string ReadIfExists(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    [Fact]
    public void TheLogonScreenSignsInAndTheSessionOfItsUserGetsTheUi()
    {
        var exitCode = WithService("plap", () =>
        {
            Assert.Equal(false, Success("check-config"));

            // Not signed in, the service asks for a sign-in action to take the credentials.
            Assert.Equal("Initializing", Status("request-initialize", User(Environment.UserName)));
            Assert.Equal("Initializing", Status("check-initialize", User(Environment.UserName)));
            // Nothing to sign in with yet, but the user is now the one whose session gets the UI.
            Assert.Equal(false, Success("request-login", Login(Environment.UserName)));
            Assert.Equal(false, Success("request-onboarding", new JsonObject { ["pin"] = "123456" }));
            // The sign-in stopped at the setup's error.
            Assert.Equal("Error", Eventually(() => Status("get-login-status"), status => status == "Error"));

            // Another user's session starts nothing.
            Session(8, user: "nobody", userId: "65534");
            Session(7);
            var output = Eventually(() => ReadIfExists(_uiOutput), text => text.Contains("\"result\""));
            var arguments = File.ReadAllText(_uiArguments).Trim();
            Assert.Matches("^--plap --pipeArgs=[0-9a-f-]{36}$", arguments);
            // The UI stand-in reached the client logic on the user's pipe.
            Assert.Contains("\"method\":\"currentState\"", output);
            Assert.Contains("\"clientType\":\"Plap\"", output);

            // While the user's session is on, the logon screen can neither sign in nor out, and
            // another user is told so.
            Assert.Equal(false, Success("request-login", Login(Environment.UserName)));
            Assert.Equal(false, Success("request-logout"));
            Assert.Equal("OtherUserLoggedIn", Status("request-initialize", User("alice")));

            Session(7, logon: false);
            Assert.NotEqual("OtherUserLoggedIn", Eventually(() => Status("request-initialize", User("alice")), status => status != "OtherUserLoggedIn"));

            // The configurator reaches the pre-logon service when the registry says PLAP.
            Assert.Equal((0, string.Join(Environment.NewLine, "", "[  SUCCESS  ]",
                    "- Profile link set to https://controller.example.com/?provider=corp", "")),
                _runner.Run(_environment, "configurator", "set", "-o", "https://controller.example.com/?provider=corp"));
            // Its output option is kept when the PLAP options become the ordinary ones.
            Assert.Contains("\"results\": [", _runner.Run(_environment, "configurator", "set", "-o", "https://controller.example.com/?provider=corp", "--json").Output);
        });

        Assert.Equal(0, exitCode);
        var log = _runner.ReadLog("service");
        var machine = Environment.MachineName.ToLower();
        Assert.Contains($"New session as user '{machine}\\nobody', with expected user as '{machine}\\{Environment.UserName.ToLower()}'", log);
        Assert.Single(log.Split('\n'), line => line.Contains("Creating new login context"));
        Assert.Contains("The currently logged in PLAP user has logged out", log);
    }

    [Fact]
    public void TheLoginStatusTellsTheSetupErrorAndNoLdapAnswersHere()
    {
        // The hidden form of the verb runs the same service.
        WithService("--plap", () =>
        {
            // Unconfigured, the setup's error is the sign-in's error, with a period.
            var status = Eventually(() => Call("get-login-status")!, contract => contract["status"]!.GetValue<string>() == "Error");
            Assert.Equal("Error", status["status"]!.GetValue<string>());
            Assert.StartsWith("No profiles configured.", status["error"]!.GetValue<string>());
            Assert.Null(status["onboardingImage"]);

            // The check runs in the background and is polled; no directory answers for the
            // domain of a local account.
            Assert.Equal(false, Success("request-login", Login("bob")));
            Assert.Equal(false, Success("check-ldap-connection", new JsonObject { ["forceKill"] = false }));
            Thread.Sleep(500);
            Assert.Equal(false, Success("check-ldap-connection", new JsonObject { ["forceKill"] = true }));
        });
    }

    private sealed class Transceiver : IPipeStreamTransceiver
    {
        public event PipeStreamOpenDelegate? OnPipeStreamOpen;

        public void Open(PipeCommunication communication) => OnPipeStreamOpen?.Invoke(communication);
    }

    /// <summary>
    /// The program's current identity (the Windows stand-in's), as the impersonated work sees it.
    /// </summary>
    private static string CurrentIdentity()
    {
        var identity = Type.GetType("System.Security.Principal.WindowsIdentity, Evsatix")!.GetMethod("GetCurrent")!.Invoke(null, null)!;
        return (string)identity.GetType().GetProperty("Name")!.GetValue(identity)!;
    }

    [Fact]
    public async Task WorkIsImpersonatedAsTheUserOnTheLatestUiPipeUntilItCloses()
    {
        // The peer is another user when the test may start one.
        var peer = UserId == "0" ? "nobody" : Environment.UserName;
        var name = $"evsatix.plap.ui.test{Guid.NewGuid():N}";
        var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_111_111);
        var connected = server.WaitForConnectionAsync();
        using var client = Process.Start(new ProcessStartInfo("runuser", ["-u", peer, "--", UiStandIn, "--plap", name["evsatix.plap.ui.".Length..], "ready"])
        {
            Environment = { ["TMPDIR"] = Path.GetTempPath() },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        try
        {
            await connected.WaitAsync(TimeSpan.FromSeconds(15));
            var impersonator = new PlapImpersonator();
            var transceiver = new Transceiver();
            impersonator.AddStreamListener(transceiver);
            // An older pipe that closes after the latest one opened leaves the latest one in use.
            using var olderServer = new NamedPipeServerStream(name + "older", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var older = new PipeCommunication(new PipeServerCommunication(olderServer));
            transceiver.Open(older);
            var communication = new PipeCommunication(new PipeServerCommunication(server));
            transceiver.Open(communication);
            older.Dispose();

            var identity = await impersonator.ImpersonateAsync(async () =>
            {
                await Task.Yield();
                return CurrentIdentity();
            });
            Assert.Equal($@"{Environment.MachineName}\{peer}", identity);
            Assert.Equal($@"{Environment.MachineName}\{Environment.UserName}", CurrentIdentity());

            // Without the pipe the work runs as the service, or not at all.
            communication.Dispose();
            Assert.Equal($@"{Environment.MachineName}\{Environment.UserName}", impersonator.ImpersonateOrRun(CurrentIdentity));
            await Assert.ThrowsAsync<InvalidOperationException>(() => impersonator.ImpersonateAsync(() => Task.FromResult(CurrentIdentity())));
        }
        finally
        {
            client.Kill(true);
            File.Delete(path);
        }
    }
}
