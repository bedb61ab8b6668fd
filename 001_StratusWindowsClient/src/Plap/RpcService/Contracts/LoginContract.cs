/*
 * Defines the JSON shape of a login status reply, with camelCase names set by attributes.
 * PlapLoginHandler fills Status from its LoginState names and sets the onboarding fields only in
 * its onboarding reply.
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts;

public class LoginContract
{
    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("waitingMessage")]
    public string WaitingMessage { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("onboardingSecret")]
    public string OnboardingSecret { get; set; }

    [JsonPropertyName("onboardingImage")]
    public string OnboardingImage { get; set; }

    [JsonPropertyName("onboardingMessage")]
    public string OnboardingMessage { get; set; }
}
