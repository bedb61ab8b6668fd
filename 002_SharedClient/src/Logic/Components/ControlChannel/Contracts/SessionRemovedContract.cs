/*
 * Carries the reason of a session-removed call, left empty when the JSON has none.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Parameters of session-removed.
/// </summary>
public class SessionRemovedContract
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}
