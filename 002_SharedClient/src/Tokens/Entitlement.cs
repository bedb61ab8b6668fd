using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// One entitlement on a site, with the policies that grant it.
/// </summary>
public class Entitlement
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; set; } = [];
}
