using System.Collections.Generic;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// A JSON contract whose content is one dictionary, stored in a DPAPI-protected file.
/// </summary>
public interface IDpApiDictionary
{
    IDictionary<string, string> Dictionary { get; set; }
}
