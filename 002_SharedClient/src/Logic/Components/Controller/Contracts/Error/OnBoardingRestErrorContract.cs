/*
 * Maps the JSON body of an on-boarding refusal: a message, whether a second factor is required
 * along with its own message, and the user name it concerns.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of an HTTP 412 answer during on-boarding.
/// </summary>
public class OnBoardingRestErrorContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("otpRequired")]
    public bool OtpRequired { get; set; }

    [JsonPropertyName("otpMessage")]
    public string? OtpMessage { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }
}
