using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of an HTTP 401 answer; FailureType tells which step failed.
/// </summary>
public class AuthenticationErrorContract
{
    [JsonPropertyName("failureType")]
    public string? FailureType { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
