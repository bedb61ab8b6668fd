using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace Evsatix.Tests;

/// <summary>
/// The UI's end of the client's UI pipe: newline-framed JSON-RPC, every received line kept.
/// </summary>
public sealed class UiConnection : IDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private int _id;

    public UiConnection(string pipeName)
    {
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                _pipe.Connect(1000);
                break;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }
        }

        _reader = new StreamReader(_pipe);
        _writer = new StreamWriter(_pipe) { AutoFlush = true, NewLine = "\n" };
    }

    public List<JsonNode> Received { get; } = new();

    /// <summary>
    /// Sends a request and reads until its reply; what came before it stays in Received.
    /// </summary>
    public JsonNode Call(string method, JsonArray? parameters = null)
    {
        var id = ++_id;
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters != null)
        {
            request["params"] = parameters;
        }

        _writer.WriteLine(request.ToJsonString());
        while (true)
        {
            var line = _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult()
                       ?? throw new IOException("The client closed the connection.");
            var message = JsonNode.Parse(line)!;
            Received.Add(message);
            if (message["method"] is null && message["id"]?.GetValue<int>() == id)
            {
                return message;
            }
        }
    }

    /// <summary>
    /// Sends a request without waiting for its reply.
    /// </summary>
    public void Send(string method)
    {
        _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++_id, ["method"] = method }.ToJsonString());
    }

    /// <summary>
    /// The client's current state, as a call that sends it asks for it.
    /// </summary>
    public JsonNode State()
    {
        Call("getEntitlements", [""]);
        return LastNotification("currentState")!["params"]!;
    }

    public JsonNode? LastNotification(string method) => Received.LastOrDefault(m => m["method"]?.GetValue<string>() == method);

    public void Dispose()
    {
        _pipe.Dispose();
    }
}
