using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps one gateway's site offers, as the gateway last reported them.
/// </summary>
public class ClientAppSource
{
    public IReadOnlyList<ClientApp> ClientApps { get; set; } = new List<ClientApp>();
}
