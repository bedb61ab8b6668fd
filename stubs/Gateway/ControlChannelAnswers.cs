// Part of the stand-in gateway (stubs/Gateway): what a gateway answers on a site's control channel
// (JSON-RPC 2.0). A session request carrying a claims and an entitlement token is granted (true),
// without them refused; a reason is taken (true); any other request gets a result made of what it
// carried: its method and its params; a notification gets no answer.
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel;

namespace Evsatix.Stubs.Gateway;

public static class ControlChannelAnswers
{
    public static string? Answer(string message)
    {
        if (JsonNode.Parse(message) is not JsonObject request || request["id"] is null || request["method"] is null)
        {
            return null;
        }

        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]!.DeepClone() };
        var parameters = request["params"] as JsonObject;
        switch (request["method"]!.GetValue<string>())
        {
            case ControlChannelGatewayClient.SessionRequestMethod:
                if (string.IsNullOrEmpty(parameters?[ControlChannelGatewayClient.ClaimsTokenParameter]?.GetValue<string>()) ||
                    string.IsNullOrEmpty(parameters?[ControlChannelGatewayClient.EntitlementTokenParameter]?.GetValue<string>()))
                {
                    reply["error"] = new JsonObject
                        { ["code"] = ControlChannelGatewayClient.ClaimsTokenInvalidCode, ["message"] = "No claims or entitlement token." };
                }
                else
                {
                    reply["result"] = true;
                }

                break;
            case ControlChannelGatewayClient.RemedyReasonMethod:
                reply["result"] = true;
                break;
            default:
                reply["result"] = new JsonObject
                {
                    ["method"] = request["method"]!.DeepClone(),
                    ["params"] = parameters?.DeepClone()
                };
                break;
        }

        return reply.ToJsonString();
    }
}
