/*
 * Maps the JSON answer to an OTP seed initialization onto one flat object. Every field except Type
 * is optional, and Type decides which of the others carry data.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The controller's answer to an OTP seed initialization; Type selects which fields are set.
/// </summary>
public class OtpInitializationResponseContract
{
    /// <summary>
    /// Defaults to an empty string, so a reply without a type leaves it empty rather than null.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("secret")]
    public string? Secret { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("otpAuthUrl")]
    public string? OtpAuthUrl { get; set; }

    [JsonPropertyName("inputType")]
    public string? InputType { get; set; }

    [JsonPropertyName("responseMessage")]
    public string? ResponseMessage { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>
    /// When the JSON leaves it out, this stays 0, and the flags below stay false.
    /// </summary>
    [JsonPropertyName("timeout")]
    public int Timeout { get; set; }

    [JsonPropertyName("sendPassword")]
    public bool SendPassword { get; set; }

    [JsonPropertyName("challenge")]
    public string? Challenge { get; set; }

    [JsonPropertyName("isRegistrationFlow")]
    public bool IsRegistrationFlow { get; set; }
}
