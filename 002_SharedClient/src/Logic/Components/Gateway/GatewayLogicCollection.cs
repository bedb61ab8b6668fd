using System.Collections.Concurrent;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Gateway;

/// <summary>
/// The gateway logics of a session: one for each site the VPN driver reports connected, with the
/// gateway it is connected on; a site that moves to another gateway gets a new one. A control
/// channel lost while its site stays connected is reported to the driver, which moves the site to
/// its next gateway. Each site keeps the apps its gateways last reported.
/// </summary>
public class GatewayLogicCollection : IDisposable
{
    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ConcurrentDictionary<string, ClientAppSource> _clientAppSources = new();
    private readonly string _debugName;
    private readonly Dictionary<string, (string Gateway, IGatewayLogic Logic)> _gatewayLogics = new();

    public GatewayLogicCollection(IGatewayLogicFactory gatewayLogicFactory, SiteStatusProvider siteStatusProvider, string debugName)
    {
        _gatewayLogicFactory = gatewayLogicFactory;
        _siteStatusProvider = siteStatusProvider;
        _debugName = debugName;
    }

    /// <summary>
    /// Raised when a site's gateway reported its apps.
    /// </summary>
    public event Action? OnClientAppsUpdated;

    /// <summary>
    /// The apps of all sites.
    /// </summary>
    public IReadOnlyList<ClientApp> ClientApps => _clientAppSources.Values.SelectMany(source => source.ClientApps).ToList();

    public IGatewayLogic? GetGatewayLogic(string siteId) =>
        _gatewayLogics.TryGetValue(siteId, out var entry) ? entry.Logic : null;

    public void Process(Time currentTime)
    {
        // A suspended session has nothing deployed, so no control channel either.
        if (_siteStatusProvider.Suspended)
        {
            Dispose();
            return;
        }

        var statuses = _siteStatusProvider.Sites?.Statuses ?? new Dictionary<string, SiteStatus>();
        foreach (var (siteId, entry) in _gatewayLogics.ToList())
        {
            if (!statuses.TryGetValue(siteId, out var status) || status.SiteState != SiteState.Connected || status.Gateway != entry.Gateway)
            {
                entry.Logic.Dispose();
                _gatewayLogics.Remove(siteId);
            }
            else if (entry.Logic is GatewayLogic { Connection.Closed: true })
            {
                Log.Info($"'{_debugName}': the control channel of '{siteId}' over '{entry.Gateway}' was lost.");
                _siteStatusProvider.AddDisconnectedGateway(new DisconnectedGateway(siteId, entry.Gateway));
            }
        }

        foreach (var (siteId, status) in statuses)
        {
            if (status.SiteState != SiteState.Connected || status.Gateway == null || _gatewayLogics.ContainsKey(siteId))
            {
                continue;
            }

            var clientAppSource = _clientAppSources.GetOrAdd(siteId, _ =>
            {
                var source = new ClientAppSource();
                source.OnClientAppsUpdated += () => OnClientAppsUpdated?.Invoke();
                return source;
            });
            var gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(siteId, status.Gateway, $"{_debugName}/{siteId}/{status.Gateway}", clientAppSource);
            if (gatewayLogic == null)
            {
                Log.Warn($"'{_debugName}': no entitlement for site '{siteId}' on gateway '{status.Gateway}'.");
                continue;
            }

            _gatewayLogics[siteId] = (status.Gateway, gatewayLogic);
        }

        foreach (var (_, entry) in _gatewayLogics)
        {
            entry.Logic.Process(currentTime);
        }
    }

    public void Dispose()
    {
        foreach (var (_, entry) in _gatewayLogics)
        {
            entry.Logic.Dispose();
        }

        _gatewayLogics.Clear();
    }
}
