using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// Json-serializeable class to hold all profiles stored in the device
/// </summary>
public class ProfilesDataContract : IDpApiDictionary
{
    [JsonPropertyName("profiles")]
    public IDictionary<string, string> Dictionary { get; set; }
}
