using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// The sites of a logged-in session: deploys them to the VPN driver whenever the entitlements or
/// the certificates change, keeps the driver connected, runs the control channel of the gateway
/// each site is connected on, turns the gateways' remedies into user actions and uploads the logs
/// a gateway asks for; with the device's network watched, it reconnects the control channels when
/// the device's addresses change. The session processes it on each pass and disposes it on logout,
/// which takes the sites down.
/// </summary>
public class SitesLogic : IDisposable
{
    /// <summary>
    /// Seconds between attempts to reach the VPN driver.
    /// </summary>
    private const int DriverReconnectSeconds = 2;

    private readonly IVpnDriver _vpnDriver;
    private readonly TokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly Func<string, string, string, Task> _uploadLogsAsync;
    private readonly GatewayLogicCollection _gatewayLogics;
    private readonly DeviceNetworkLogic? _deviceNetworkLogic;
    private readonly RemedyHandler _remedyHandler;
    private AuthorizationData? _deployedAuthorization;
    private string? _deployedVpnCertificate;
    private string? _deployedCaCertificate;
    private volatile bool _gatewaysUpdated;

    /// <summary>
    /// The VPN driver logic's pass in progress: reaching a driver that is not there waits for the
    /// connection timeout, which the session's pass does not wait for.
    /// </summary>
    private Task _driverPass = Task.CompletedTask;

    /// <param name="vpnDriver">The driver of this mode: the VPN driver service (PipeVpnDriver) or the proxy driver.</param>
    /// <param name="remedyActionHandler">The session's controller API, which takes the answers to remedies.</param>
    /// <param name="identityProvider">The session's identity provider.</param>
    /// <param name="uploadLogsAsync">Uploads a log package (id, hostname, zip path) to the controller.</param>
    /// <param name="fido2Handler">Finds the security key of a FIDO2 second factor a gateway asks for.</param>
    /// <param name="systemInformationProvider">Watches the device's network when given: a trusted network suspends
    /// the session (OnSuspendAsync, OnResume), a changed address reconnects the control channels.</param>
    public SitesLogic(IVpnDriver vpnDriver, TokenProvider tokenProvider, ICertificateProvider certificateProvider,
        SiteStatusProvider siteStatusProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        IRemedyActionHandler remedyActionHandler, Func<IdentityProvider?> identityProvider,
        LogPackageHandler logPackageHandler, Func<string, string, string, Task> uploadLogsAsync, string debugName,
        ISystemInformationProvider? systemInformationProvider = null, Fido2Handler? fido2Handler = null)
    {
        _vpnDriver = vpnDriver;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _siteStatusProvider = siteStatusProvider;
        _uploadLogsAsync = uploadLogsAsync;
        VpnDriverLogic = new VpnDriverLogic(vpnDriver, new RetryTimer(DriverReconnectSeconds, RetryTimer.Behavior.Inactive),
            siteStatusProvider, certificateProvider);
        var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverControlChannelFactory((IVpnDriverControlChannelCommunication)vpnDriver),
            tokenProvider, null!, siteStatusProvider, userActionLifeCycleLogic, logPackageHandler);
        _gatewayLogics = new GatewayLogicCollection(gatewayLogicFactory, siteStatusProvider, debugName);
        _gatewayLogics.OnClientAppsUpdated += () => OnSiteDetailsUpdated?.Invoke();
        _remedyHandler = new RemedyHandler(userActionLifeCycleLogic, remedyActionHandler, identityProvider,
            site => (_gatewayLogics.GetGatewayLogic(site) as GatewayLogic)?.Connection?.Gateway,
            userActionLifeCycleLogic.CreateProviderHandler, fido2Handler);
        userActionLifeCycleLogic.AddHandler(_remedyHandler);

        _tokenProvider.OnGatewaysUpdated += HandleGatewaysUpdated;
        _tokenProvider.OnSendLogs += HandleSendLogs;
        _siteStatusProvider.OnSitesUpdated += HandleSitesUpdated;

        if (systemInformationProvider != null)
        {
            _deviceNetworkLogic = new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);
            _deviceNetworkLogic.OnSuspendAsync += () => AsyncEvent.InvokeAsync(OnSuspendAsync);
            _deviceNetworkLogic.OnResume += () => OnResume?.Invoke();
            _deviceNetworkLogic.OnIpAddressChange += ForceReconnect;
            _deviceNetworkLogic.Initialize();
        }
    }

    /// <summary>
    /// The device is on a trusted network: the session suspends (which takes the sites down).
    /// </summary>
    public event Func<Task>? OnSuspendAsync;

    /// <summary>
    /// The device left the trusted network: the session resumes.
    /// </summary>
    public event Resume? OnResume;

    public VpnDriverLogic VpnDriverLogic { get; }

    /// <summary>
    /// Raised when the driver's site statuses or the sites' apps changed, for the interface's state.
    /// </summary>
    public event Action? OnSiteDetailsUpdated;

    /// <summary>
    /// Done once Dispose has closed the driver link.
    /// </summary>
    public Task Closed { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Each entitled site: whether the driver has it connected, on which gateway, and the
    /// entitlements it grants.
    /// </summary>
    public List<SiteDetails> SiteDetails
    {
        get
        {
            var authorization = _tokenProvider.AuthorizationData;
            var statuses = _siteStatusProvider.Sites?.Statuses;
            return authorization?.Tokens.Select(token =>
            {
                var name = token.SiteInfo.Name;
                SiteStatus? status = null;
                statuses?.TryGetValue(name, out status);
                return new SiteDetails
                {
                    Name = name,
                    Connected = status?.SiteState == SiteState.Connected,
                    Gateway = status?.Gateway ?? "",
                    Entitlements = authorization.SiteEntitlements.FirstOrDefault(site => site.SiteName == name)?.Entitlements
                        .Select(entitlement => entitlement.Name).ToList() ?? [],
                };
            }).ToList() ?? [];
        }
    }

    /// <summary>
    /// The apps the sites' gateways last offered.
    /// </summary>
    public IReadOnlyList<ClientApp> ClientApps => _gatewayLogics.ClientApps;

    public async Task ProcessAsync(Time currentTime)
    {
        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        UpdateSiteConfig();
        if (_driverPass.IsCompleted)
        {
            var finished = _driverPass;
            _driverPass = Task.Run(() => VpnDriverLogic.Process(currentTime));
            // What escapes the driver logic (an incompatible driver) reaches the session.
            await finished.ConfigureAwait(false);
        }

        _gatewayLogics.Process(currentTime);
    }

    /// <summary>
    /// Opens the control channels of all sites again, as after a change of the device's addresses.
    /// </summary>
    public void ForceReconnect()
    {
        foreach (var siteId in _siteStatusProvider.Sites?.Statuses.Keys ?? Enumerable.Empty<string>())
        {
            _gatewayLogics.GetGatewayLogic(siteId)?.ForceReconnect();
        }
    }

    /// <summary>
    /// Takes the sites down at the driver, closes the control channels and disposes the driver; the
    /// remedies the gateways asked for go with them.
    /// </summary>
    public void Dispose()
    {
        _ = _remedyHandler.RemoveAsync();
        _tokenProvider.OnGatewaysUpdated -= HandleGatewaysUpdated;
        _tokenProvider.OnSendLogs -= HandleSendLogs;
        _siteStatusProvider.OnSitesUpdated -= HandleSitesUpdated;
        _deviceNetworkLogic?.Dispose();
        _gatewayLogics.Dispose();
        _siteStatusProvider.SiteConfig = null;
        // After the pass in progress, which may still be waiting for the driver.
        Closed = _driverPass.ContinueWith(_ => { VpnDriverLogic.Dispose(); (_vpnDriver as IDisposable)?.Dispose(); }, TaskScheduler.Default);
    }

    /// <summary>
    /// A new configuration only when what it is made of changed, so the driver is not redeployed on
    /// every pass.
    /// </summary>
    private void UpdateSiteConfig()
    {
        var authorization = _tokenProvider.AuthorizationData;
        if (!_gatewaysUpdated && ReferenceEquals(authorization, _deployedAuthorization)
            && _certificateProvider.VpnCertificate == _deployedVpnCertificate && _certificateProvider.CaCertificate == _deployedCaCertificate)
        {
            return;
        }

        _gatewaysUpdated = false;
        _deployedAuthorization = authorization;
        _deployedVpnCertificate = _certificateProvider.VpnCertificate;
        _deployedCaCertificate = _certificateProvider.CaCertificate;
        _siteStatusProvider.SiteConfig = SiteConfigFactory.Create(authorization, _certificateProvider);
        Log.Info($"Site configuration: {_siteStatusProvider.SiteConfig?.ToString() ?? "none"}");
    }

    private void HandleSitesUpdated(Types.Sites? sites)
    {
        OnSiteDetailsUpdated?.Invoke();
    }

    private void HandleGatewaysUpdated()
    {
        _gatewaysUpdated = true;
    }

    private void HandleSendLogs((string DebugName, string Id, string Hostname, string ZipPath) logs)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _uploadLogsAsync(logs.Id, logs.Hostname, logs.ZipPath).ConfigureAwait(false);
                Log.Info($"Logs '{logs.Id}' asked for by '{logs.DebugName}' uploaded.");
            }
            catch (Exception e)
            {
                Log.Error($"Uploading the logs '{logs.Id}' failed: {e.Message}");
            }
        });
    }
}
