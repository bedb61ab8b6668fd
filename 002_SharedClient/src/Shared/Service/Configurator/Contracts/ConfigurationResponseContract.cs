using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// The service's answer to a configuration: one result for each setting it handled.
/// </summary>
public class ConfigurationResponseContract
{
    [JsonPropertyName("results")]
    public List<ResultContract> Results { get; set; } = new();
}

public class ResultContract
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("response")]
    public string Response { get; set; } = "";
}
