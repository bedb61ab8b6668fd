/*
 * JSON body carrying only the onboarding secret, under the name onboardingSecret.
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts;

public class OnboardingContract
{
    [JsonPropertyName("onboardingSecret")]
    public string OnboardingSecret { get; set; }
}
