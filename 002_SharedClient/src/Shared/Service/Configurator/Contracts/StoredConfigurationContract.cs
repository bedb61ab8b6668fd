using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// The configuration a service holds, one entry a setting.
/// </summary>
public class StoredConfigurationContract
{
    [JsonPropertyName("configs")]
    public List<InformationContract> Configs { get; set; } = new();
}

public class InformationContract
{
    [JsonPropertyName("configured")]
    public bool Configured { get; set; }

    [JsonPropertyName("response")]
    public string Response { get; set; } = "";
}
