using System.IO.Pipelines;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public static class JsonRpcFactory
{
    /// <summary>
    /// A JSON-RPC 2.0 connection over the text channel, one JSON message a line (System.Text.Json
    /// names), with the target's methods offered to the peer; the caller starts listening.
    /// </summary>
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string serviceName, object? target = null)
    {
        var stream = new TextMessageStream(communication);
        // Pipes written straight through to the stream, so a message sent is on its way when the
        // send returns, even when the connection is closed right after.
        var handler = new NewLineDelimitedMessageHandler(PipeWriter.Create(stream), PipeReader.Create(stream), new SystemTextJsonFormatter());
        var jsonRpc = new JsonRpc(handler);
        if (target != null)
        {
            jsonRpc.AddLocalRpcTarget(target);
        }

        jsonRpc.Disconnected += (_, e) => Log.Debug($"'{serviceName}' disconnected: {e.Description}");
        return jsonRpc;
    }
}
