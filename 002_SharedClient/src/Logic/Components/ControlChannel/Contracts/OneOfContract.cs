using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Parameters of remedy-actions-one-of: alternative remedies, any one of which satisfies the gateway.
/// </summary>
public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("actions")]
    public List<RemedyContract> Actions { get; set; } = [];
}
