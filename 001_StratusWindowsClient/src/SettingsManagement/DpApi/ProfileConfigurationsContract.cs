using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// Json-serializeable class to hold the profile configurations stored in the device
/// </summary>
public class ProfileConfigurationsContract : IDpApiDictionary
{
    [JsonPropertyName("profileConfigurations")]
    public IDictionary<string, string> Dictionary { get; set; }
}
