// Stand-in for the Evsatix VPN driver service: serves pipe "evsatixdriver" (or --pipe NAME) with
// newline-framed JSON-RPC as the client's VpnDriverCommunication speaks it, one client at a time.
// It accepts setloglevel, deploy, undeploy, disconnect, log-extra-info and send-to; reports each
// deployed site connected on one of its gateways (the one of highest weight; after a "disconnect"
// the next one) and answers each site's control channel as that site's gateway would: it grants a
// session to a request carrying a claims and an entitlement token and takes the reasons the user
// gives. A client certificate that cannot be read, lacks its key or has expired is refused with
// the driver error BadClientCertificate.
//
//   EvsatixVpnDriver [--pipe NAME]
//
// Lines on standard input send to the client, on a site's control channel, what its gateway may:
//   send <site> <method> [json params]     a request (remedies), its answer is printed
//   notify <site> <method> [json params]   a notification (token-revocation, gateway-config-relay,
//                                          app-update, send-logs, session-removed, ...)
//   fail <site>                            the site's control channel failed (send-to-error)
//   error <code> <message>                 a driver error
// Everything the client does is printed on standard output, one event a line.
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Vpn;
using System.Text;

var pipeIndex = Array.IndexOf(args, "--pipe");
var pipeName = pipeIndex >= 0 && pipeIndex + 1 < args.Length ? args[pipeIndex + 1] : "evsatixdriver";
var driver = new Driver();
_ = Task.Run(() => driver.ReadCommandsAsync(Console.In));

Console.WriteLine($"listening {pipeName}");
while (true)
{
    var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    await driver.ServeAsync(pipe);
}

/// <summary>
/// The driver's state: the deployed sites, the gateway each is connected on and the client
/// connection.
/// </summary>
internal class Driver
{
    private readonly object _lock = new();
    private readonly Dictionary<string, JsonElement> _sites = new();
    private readonly Dictionary<string, string> _connectedGateway = new();
    private StreamWriter? _client;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private int _nextId;

    /// <summary>
    /// Serves one client: each line is a JSON-RPC message, handled in the order it came.
    /// </summary>
    public async Task ServeAsync(NamedPipeServerStream pipe)
    {
        var reader = new StreamReader(pipe, new UTF8Encoding(false));
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        lock (_lock)
        {
            _client = writer;
        }

        Print("client connected");
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Length > 0)
                {
                    await HandleAsync(JsonNode.Parse(line)!.AsObject());
                }
            }
        }
        catch (Exception e) when (e is IOException or JsonException or ObjectDisposedException)
        {
            // A broken connection ends the session like a closed one.
        }

        lock (_lock)
        {
            _client = null;
            _sites.Clear();
            _connectedGateway.Clear();
        }

        Print("client disconnected");
        await pipe.DisposeAsync();
    }

    /// <summary>
    /// The client's calls, by the names VpnDriverCommunication sends; requests get an answer.
    /// </summary>
    private async Task HandleAsync(JsonObject message)
    {
        var method = message["method"]?.GetValue<string>();
        if (method == null)
        {
            return;
        }

        var parameters = message["params"] is JsonArray array ? array : new JsonArray();
        JsonElement Parameter(int index) => JsonSerializer.SerializeToElement(parameters[index]);
        JsonNode? result = null;
        JsonObject? error = null;
        try
        {
            switch (method)
            {
                case VpnDriverRpcService.HelloMethod:
                    break;
                case "setloglevel":
                    result = SetLogLevel(parameters[0]!.GetValue<string>());
                    break;
                case "deploy":
                    result = Deploy(Parameter(0));
                    break;
                case "undeploy":
                    UnDeploy();
                    break;
                case "disconnect":
                    Disconnect(Parameter(0));
                    break;
                case "log-extra-info":
                    LogExtraInfo();
                    result = 0;
                    break;
                case "send-to":
                    SendTo(Parameter(0));
                    break;
                default:
                    error = new JsonObject { ["code"] = -32601, ["message"] = $"Unknown method '{method}'." };
                    break;
            }
        }
        catch (DriverException e)
        {
            error = new JsonObject { ["code"] = (int)e.Code, ["message"] = e.Message };
        }

        if (message["id"] is { } id)
        {
            var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
            if (error != null)
            {
                answer["error"] = error;
            }
            else
            {
                answer["result"] = result;
            }

            await WriteAsync(answer);
        }
    }

    public int SetLogLevel(string level)
    {
        var known = Enum.TryParse<Shared.Debug.LogLevel>(level, out _);
        Print($"setloglevel {level}");
        return known ? 0 : 1;
    }

    public int Deploy(JsonElement siteConfig)
    {
        var problem = CheckClientCertificate(siteConfig.TryGetProperty("clientCertificateP12", out var p12) ? p12.GetString() : null);
        if (problem != null)
        {
            Print($"deploy refused: {problem}");
            throw new DriverException(VpnErrorCode.BadClientCertificate, problem);
        }

        lock (_lock)
        {
            _sites.Clear();
            _connectedGateway.Clear();
            foreach (var site in siteConfig.GetProperty("sites").EnumerateArray())
            {
                var name = site.GetProperty("name").GetString()!;
                _sites[name] = site.Clone();
                var gateway = site.GetProperty("gateways").EnumerateArray()
                    .OrderByDescending(g => g.GetProperty("weight").GetInt32()).FirstOrDefault();
                if (gateway.ValueKind == JsonValueKind.Object)
                {
                    _connectedGateway[name] = gateway.GetProperty("name").GetString()!;
                }
            }
        }

        Print($"deploy {string.Join(",", _sites.Keys)}");
        _ = Task.Run(SendStatusAsync);
        return 0;
    }

    public void UnDeploy()
    {
        lock (_lock)
        {
            _sites.Clear();
            _connectedGateway.Clear();
        }

        Print("undeploy");
    }

    /// <summary>
    /// The client lost the control channel over this gateway: the site moves to its next gateway.
    /// </summary>
    public void Disconnect(JsonElement disconnectedGateway)
    {
        var siteName = disconnectedGateway.GetProperty("site").GetString()!;
        var gatewayName = disconnectedGateway.GetProperty("gateway").GetString()!;
        Print($"disconnect {siteName} {gatewayName}");
        lock (_lock)
        {
            if (!_sites.TryGetValue(siteName, out var site))
            {
                return;
            }

            var gateways = site.GetProperty("gateways").EnumerateArray()
                .OrderByDescending(g => g.GetProperty("weight").GetInt32())
                .Select(g => g.GetProperty("name").GetString()!).ToList();
            var next = (gateways.IndexOf(gatewayName) + 1) % gateways.Count;
            _connectedGateway[siteName] = gateways[next];
        }

        _ = Task.Run(SendStatusAsync);
    }

    public void LogExtraInfo()
    {
        Print($"log-extra-info {_sites.Count} sites");
    }

    /// <summary>
    /// A control-channel message from the client to the gateway of a site.
    /// </summary>
    public void SendTo(JsonElement contract)
    {
        var siteId = contract.GetProperty("siteId").GetString()!;
        var message = JsonNode.Parse(contract.GetProperty("message").GetRawText())!.AsObject();
        bool deployed;
        lock (_lock)
        {
            deployed = _connectedGateway.ContainsKey(siteId);
        }

        if (!deployed)
        {
            Print($"send-to {siteId}: site not connected");
            _ = NotifyClientAsync(VpnDriverRpcService.SendToErrorMethod, "staticid", siteId);
            return;
        }

        var id = message["id"]?.DeepClone();
        var method = message["method"]?.GetValue<string>();
        if (method == null)
        {
            // The client's answer to a request of the gateway.
            var answer = message["result"] ?? message["error"];
            Print($"answer {siteId} {id?.ToJsonString()} {answer?.ToJsonString()}");
            return;
        }

        var parameters = message["params"] as JsonObject;
        JsonObject reply = new() { ["jsonrpc"] = "2.0", ["id"] = id };
        switch (method)
        {
            case ControlChannelGatewayClient.SessionRequestMethod:
                var claimsToken = parameters?[ControlChannelGatewayClient.ClaimsTokenParameter]?.GetValue<string>();
                var entitlementToken = parameters?[ControlChannelGatewayClient.EntitlementTokenParameter]?.GetValue<string>();
                if (string.IsNullOrEmpty(claimsToken) || string.IsNullOrEmpty(entitlementToken))
                {
                    Print($"session {siteId} refused");
                    reply["error"] = new JsonObject { ["code"] = ControlChannelGatewayClient.ClaimsTokenInvalidCode, ["message"] = "No claims or entitlement token." };
                }
                else
                {
                    Print($"session {siteId} granted for {claimsToken}");
                    reply["result"] = true;
                }

                break;
            case ControlChannelGatewayClient.RemedyReasonMethod:
                Print($"reason {siteId} {parameters?[ControlChannelGatewayClient.ActionIdentifierParameter]} {parameters?[ControlChannelGatewayClient.ReasonParameter]}");
                reply["result"] = true;
                break;
            default:
                Print($"send-to {siteId}: unknown method {method}");
                reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"Unknown method '{method}'." };
                break;
        }

        if (id != null)
        {
            _ = NotifyClientAsync(VpnDriverRpcService.SendToMessageMethod, "staticid", siteId, reply);
        }
    }

    public async Task ReadCommandsAsync(TextReader input)
    {
        while (await input.ReadLineAsync() is { } line)
        {
            var parts = line.Trim().Split(' ', 4);
            try
            {
                switch (parts[0])
                {
                    case "send":
                    case "notify":
                        var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = parts[2] };
                        if (parts[0] == "send")
                        {
                            message["id"] = Interlocked.Increment(ref _nextId);
                        }

                        if (parts.Length > 3)
                        {
                            message["params"] = JsonNode.Parse(parts[3]);
                        }

                        Print($"{parts[0]} {parts[1]} {parts[2]} {message["id"]?.ToJsonString()}");
                        await NotifyClientAsync(VpnDriverRpcService.SendToMessageMethod, "staticid", parts[1], message);
                        break;
                    case "fail":
                        Print($"fail {parts[1]}");
                        await NotifyClientAsync(VpnDriverRpcService.SendToErrorMethod, "staticid", parts[1]);
                        break;
                    case "error":
                        await NotifyClientAsync(VpnDriverRpcService.ErrorMethod, int.Parse(parts[1]), string.Join(' ', parts.Skip(2)));
                        break;
                    case "":
                        break;
                    default:
                        Print($"unknown command {parts[0]}");
                        break;
                }
            }
            catch (Exception e) when (e is FormatException or JsonException or IndexOutOfRangeException)
            {
                Print($"bad command '{line}': {e.Message}");
            }
        }
    }

    private async Task SendStatusAsync()
    {
        Dictionary<string, SiteStatus> statuses = new();
        string? ip4 = null;
        string? ip6 = null;
        lock (_lock)
        {
            foreach (var (name, site) in _sites)
            {
                var allocatedIpv4 = site.TryGetProperty("allocatedIpv4", out var v4) ? v4.GetString() : null;
                var allocatedIpv6 = site.TryGetProperty("allocatedIpv6", out var v6) ? v6.GetString() : null;
                ip4 ??= allocatedIpv4;
                ip6 ??= allocatedIpv6;
                if (!_connectedGateway.TryGetValue(name, out var gatewayName))
                {
                    statuses[name] = new SiteStatus();
                    continue;
                }

                var gateway = site.GetProperty("gateways").EnumerateArray().First(g => g.GetProperty("name").GetString() == gatewayName);
                statuses[name] = new SiteStatus
                {
                    Gateway = gatewayName,
                    Host = gateway.GetProperty("host").GetString(),
                    Ip = allocatedIpv4,
                    NatMode = "none",
                    Status = "connected",
                };
            }
        }

        foreach (var (name, status) in statuses)
        {
            Print($"status {name} {status.Status} {status.Gateway}");
        }

        await NotifyClientAsync(VpnDriverRpcService.StatusMethod, statuses, ip4, ip6);
    }

    private Task NotifyClientAsync(string method, params object?[] arguments)
    {
        return WriteAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
            ["params"] = JsonSerializer.SerializeToNode(arguments),
        });
    }

    private async Task WriteAsync(JsonObject message)
    {
        StreamWriter? client;
        lock (_lock)
        {
            client = _client;
        }

        if (client == null)
        {
            Print($"{message["method"]}: no client");
            return;
        }

        try
        {
            var text = message.ToJsonString();
            await _writeLock.WaitAsync();
            try
            {
                await client.WriteLineAsync(text);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            Print($"{message["method"]}: {e.Message}");
        }
    }

    private static string? CheckClientCertificate(string? p12)
    {
        if (string.IsNullOrEmpty(p12))
        {
            return "no client certificate";
        }

        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
            if (!certificate.HasPrivateKey)
            {
                return "the client certificate has no key";
            }

            return certificate.NotAfter < DateTime.Now ? "the client certificate has expired" : null;
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return $"the client certificate cannot be read: {e.Message}";
        }
    }

    private static void Print(string line)
    {
        lock (Console.Out)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }
}

/// <summary>
/// A driver error, sent to the client as the JSON-RPC error code.
/// </summary>
internal class DriverException(VpnErrorCode code, string message) : Exception(message)
{
    public VpnErrorCode Code { get; } = code;
}
