using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps one gateway's site offers, as the gateway last reported them.
/// </summary>
public class ClientAppSource
{
    private IReadOnlyList<ClientApp> _clientApps = new List<ClientApp>();

    /// <summary>
    /// Raised when the gateway reported its apps anew.
    /// </summary>
    public event Action? OnClientAppsUpdated;

    public IReadOnlyList<ClientApp> ClientApps
    {
        get => _clientApps;
        set
        {
            _clientApps = value;
            OnClientAppsUpdated?.Invoke();
        }
    }
}
