using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// Json-serializeable class to hold the refresh tokens stored in the device
/// </summary>
public class RefreshTokensContract : IDpApiDictionary
{
    [JsonPropertyName("refreshTokens")]
    public IDictionary<string, string> Dictionary { get; set; }
}
