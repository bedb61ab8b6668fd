/*
 * Runs the configurator verb as its own process against a JSON-RPC service on the pipe
 * evsatix.headless.service, and checks the text it prints and its exit codes. Each test instance
 * starts the pipe server in its constructor and disposes it together with the runner. Every
 * connection gets an RPC endpoint backed by the one FakeService. That service keeps the last
 * contract sent to send-config, so tests can check what the verb sent.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using StreamJsonRpc;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Evsatix.Tests;

/// <summary>
/// The configurator verb against a service pipe served here with the project's pipe server; the
/// service answers from what it is sent.
/// </summary>
public sealed class ConfiguratorTests : IDisposable
{
    private readonly ProgramRunner _runner = new();
    private readonly ICommunicationServer _server;
    private readonly FakeService _service = new();

    public ConfiguratorTests()
    {
        _server = new PipeServerFactory("evsatix.headless.service", [PipeServerFactory.AdminAccessRule]).Create(null, false);
        // Each connection is read as newline-delimited text messages and answered by the same
        // service object.
        _server.OnConnectionOpen += communication =>
            JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication), "test", _service).StartListening();
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        _runner.Dispose();
    }

    public class FakeService
    {
        public ConfigurationContract? Received { get; private set; }

        /// <summary>
        /// The whole params object is read into one StatusContract instead of positional arguments.
        /// </summary>
        [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
        public StatusResponseContract GetStatus(StatusContract contract) => new()
        {
            Status = "Connected",
            Errors = contract.ShowDetails ? ["Gateway unreachable"] : [],
            SiteDetails = contract.ShowDetails
                ? [new SiteDetails { Name = "office", Connected = true, Gateway = "gw1", Entitlements = ["wiki", "git"] }]
                : null,
            ExtraInformation = ["Profile: corp"]
        };

        [JsonRpcMethod("get-config")]
        public StoredConfigurationContract GetConfig() => new()
        {
            Configs = [new InformationContract { Configured = true, Response = "Profile link is set" }]
        };

        [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
        public ConfigurationResponseContract SendConfig(ConfigurationContract contract)
        {
            Received = contract;
            return new ConfigurationResponseContract
            {
                Results =
                [
                    new ResultContract { Success = true, Response = $"Profile set to {contract.ProfileLink}" },
                    new ResultContract { Success = contract.Password != null, Response = $"Credentials of {contract.Username}" }
                ]
            };
        }

        [JsonRpcMethod("remove-config")]
        public GenericContract RemoveConfig() => new() { Success = true };

        [JsonRpcMethod("request-reload")]
        public GenericContract RequestReload() => new() { Success = false, Error = "Not configured", Message = "Set a profile first" };
    }

    /// <summary>
    /// Puts the verb in front of the arguments; no extra environment is passed.
    /// </summary>
    private (int ExitCode, string Output) Run(params string[] args) => _runner.Run(null, ["configurator", .. args]);

    [Fact]
    public void StatusPrintsItsSectionsAndErrorsEnd78()
    {
        var (code, output) = Run("get", "-s");
        Assert.Equal(0, code);
        Assert.Equal(string.Join(Environment.NewLine, "", "[  STATUS  ]", "Connected", "", "[  EXTRA INFORMATION  ]", "- Profile: corp", ""),
            output);

        (code, output) = Run("get", "-d");
        // With details, the errors returned make the exit code 78 instead of 0.
        Assert.Equal(78, code);
        Assert.Contains(string.Join(Environment.NewLine, "[  ERRORS  ]", "- Gateway unreachable", "", "[  SITE: OFFICE  ]",
            "- Connected: True", "- Gateway: gw1", "- Entitlements: wiki, git"), output);
    }

    [Fact]
    public void ConfigSetAndResetPrintTheirResults()
    {
        Assert.Equal((0, string.Join(Environment.NewLine, "", "[  CURRENT CONFIG  ]", "- Profile link is set", "")), Run("get", "-c"));

        var (code, output) = Run("set", "-o", "https://controller.example.com", "-u", "bob", "-p", "secret");
        Assert.Equal(0, code);
        Assert.Equal(string.Join(Environment.NewLine, "", "[  SUCCESS  ]", "- Profile set to https://controller.example.com",
            "- Credentials of bob", ""), output);
        // LogLevel stays null when no log level option is given.
        Assert.Equal(("bob", "secret", null), (_service.Received!.Username, _service.Received.Password, _service.Received.LogLevel));

        Assert.Equal((0, string.Join(Environment.NewLine, "", "[  SUCCESS  ]", "- Operation completed successfully.", "")),
            Run("reset", "-c"));
        Assert.Equal((0, string.Join(Environment.NewLine, "", "[  FAILURE  ]", "- Operation failed. Not configured",
            "- Set a profile first", "")), Run("reset", "-s"));
    }

    [Fact]
    public void JsonPrintsTheRawContractAndKeepsTheExitCode()
    {
        var (code, output) = Run("get", "-d", "--json");

        // JSON output prints the contract as it is, and still ends with the same exit code as the
        // text form.
        Assert.Equal(78, code);
        Assert.Contains("\"errors\": [", output);
        Assert.Contains("\"name\": \"office\"", output);
    }

    [Fact]
    public void CommandsWithNothingToDoEndMinusOne()
    {
        var (code, output) = Run("get");
        // The exit code -1 shows up as 255, because Unix keeps only the low eight bits of an exit
        // code.
        Assert.Equal(255, code);
        Assert.Contains("Invalid command received. Run the command with --help for more information", output);

        Assert.Equal((255, ""), Run("set"));
        // A set with no options prints nothing and never reaches the service.
        Assert.Null(_service.Received);
    }
}
