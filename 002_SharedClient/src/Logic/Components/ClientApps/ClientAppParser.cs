using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

public static class ClientAppParser
{
    /// <summary>
    /// The apps of a site's app update, one for each app the update names.
    /// </summary>
    public static IReadOnlyList<ClientApp> ParseSiteApps(string siteName, AppsContract appsContract)
    {
        return appsContract?.Apps?.Select(app => new ClientApp(siteName, app.Key, app.Value?.Url)).ToList() ?? new List<ClientApp>();
    }
}
