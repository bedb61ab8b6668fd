// Part of the stand-in gateway (stubs/Gateway): what a gateway answers on a site's control channel
// (JSON-RPC 2.0). A request gets a result made of what it carried: its method and its params; a
// notification gets no answer.
using System.Text.Json.Nodes;

namespace Evsatix.Stubs.Gateway;

public static class ControlChannelAnswers
{
    public static string? Answer(string message)
    {
        if (JsonNode.Parse(message) is not JsonObject request || request["id"] is null || request["method"] is null)
        {
            return null;
        }

        return new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = request["id"]!.DeepClone(),
            ["result"] = new JsonObject
            {
                ["method"] = request["method"]!.DeepClone(),
                ["params"] = request["params"]?.DeepClone()
            }
        }.ToJsonString();
    }
}
