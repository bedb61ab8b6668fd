/*
 * Reads and writes the login answer as JSON under the camelCase names of JsonPropertyName. A field
 * absent from the JSON leaves the initial value: an empty ClaimsToken or list, and null for the
 * cookie and warning.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's answer to a successful authentication.
/// </summary>
public class AuthenticationData
{
    [JsonPropertyName("claimsToken")]
    public ClaimsToken ClaimsToken { get; set; } = new();

    [JsonPropertyName("onBoardingCookie")]
    public string? OnBoardingCookie { get; set; }

    [JsonPropertyName("passwordWarning")]
    public PasswordWarningContract? PasswordWarning { get; set; }

    [JsonPropertyName("onDemandClaims")]
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = [];

    [JsonPropertyName("deviceScriptChecksums")]
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = [];
}
