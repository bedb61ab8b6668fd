using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the session of a profile: its controller, gateways and VPN driver link.
/// </summary>
public class SessionLogicFactory
{
    private readonly AppConfiguration _appConfiguration;
    private readonly ClientType _clientType;
    private readonly ITextCommunicationFactory? _vpnDriverCommunicationFactory;
    private readonly Func<IVpnDriver>? _vpnDriverFactory;
    private Setup? _setup;
    private StatusProvider? _statusProvider;

    /// <param name="vpnDriverCommunicationFactory">Opens a channel to the VPN driver service; null for the proxy client.</param>
    /// <param name="vpnDriverFactory">Makes the proxy client's driver; null when the VPN driver service is used.</param>
    public SessionLogicFactory(AppConfiguration appConfiguration, ClientType clientType,
        ITextCommunicationFactory? vpnDriverCommunicationFactory, Func<IVpnDriver>? vpnDriverFactory)
    {
        _appConfiguration = appConfiguration;
        _clientType = clientType;
        _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        _vpnDriverFactory = vpnDriverFactory;
    }

    /// <summary>
    /// The setup and the status provider the sessions report to; the logic factory makes them
    /// after this factory and hands them on once.
    /// </summary>
    public void Attach(Setup setup, StatusProvider statusProvider)
    {
        _setup = setup;
        _statusProvider = statusProvider;
    }

    private static string LogsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evsatix", "Logs");

    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        var setup = _setup ?? throw new InvalidOperationException("The session factory has no setup yet.");
        var statusProvider = _statusProvider ?? throw new InvalidOperationException("The session factory has no status provider yet.");
        var secureStorage = _appConfiguration.SecureStorage;
        var timeouts = _appConfiguration.SettingsManager.TimeoutSettings;

        var tokenProvider = new TokenProvider();
        var certificateProvider = new Provider.CertificateProvider(secureStorage, tokenProvider);
        var deviceClaimsHandler = _appConfiguration.CreateDeviceClaimsHandler(setup, _appConfiguration, _clientType);
        var controllerApi = new ControllerApi(secureStorage, _appConfiguration.SystemInformationProvider, certificateProvider,
            tokenProvider, setup, deviceClaimsHandler,
            new OverrideSrcIpProvider(), timeouts.ConnectionTimeout);
        // An administrator's profile configuration that comes with a refused authorization is
        // handed to the setup at once, as the collective of this profile's CA.
        controllerApi.OnForceProfileSettingsAsync += profileSettings => statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
            profileSettings, new ConfiguringCollectiveIdentifier { CaFingerprint = profile.CaFingerprint }, true);
        // A newer client version offered in the controller's answer goes to the client's update logic.
        controllerApi.OnClientUpdateOfferedAsync += statusProvider.OfferClientUpdateAsync;
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);
        var userActionLifeCycleLogic = new UserActionLifeCycleLogic();
        var actionCenter = new ActionCenter(userActionLifeCycleLogic, _appConfiguration.ShortcutHandler);
        var providerHandlerFactory = new ProviderHandlerFactory(_appConfiguration.ExternalAuthenticationHandler, actionCenter);
        userActionLifeCycleLogic.ProviderHandlerFactory = providerHandlerFactory;
        userActionLifeCycleLogic.AddHandler(new LoginNoticeHandler(userActionLifeCycleLogic));
        userActionLifeCycleLogic.AddHandler(new RenewalMfaHandler(userActionLifeCycleLogic, controllerApi, () => profile.IdentityProvider,
            _appConfiguration.Fido2Handler));
        userActionLifeCycleLogic.AddHandler(new TokenRenewalHandler(userActionLifeCycleLogic, () => profile.IdentityProvider,
            userActionLifeCycleLogic.CreateProviderHandler));
        var appSettings = statusProvider.AppSettings;

        var siteStatusProvider = new SiteStatusProvider();
        SessionLogic? sessionLogic = null;
        var parts = new SessionParts
        {
            SiteStatusProvider = siteStatusProvider,
            TokenProvider = tokenProvider,
            CertificateProvider = certificateProvider,
            ControllerLoginApi = controllerLoginApi,
            UserActionLifeCycleLogic = userActionLifeCycleLogic,
            ActionCenter = actionCenter,
            // The pre-logon service has no UI to ask: it logs in with the credentials the logon screen stored.
            ShouldAutoLogin = () => statusProvider.ShouldAutoLogin || _clientType == ClientType.Plap,
            SendCurrentState = statusProvider.SendCurrentState,
            CreateControllerLogic = (sessionProfile, logout) =>
            {
                var controllerLogic = new ControllerLogic(sessionProfile.ControllerUrl, sessionProfile.IdentityProvider, controllerApi,
                    userActionLifeCycleLogic, tokenProvider, certificateProvider, siteStatusProvider,
                    timeouts.DeviceClaimsUpdateInterval);
                controllerLogic.OnLogout += logout;
                controllerLogic.OnCollectiveFailoverTriggeredAsync += () => FailoverAsync();
                // Claims that need collecting again (such as a user's pipe for the pre-logon service) are sent at the next pass.
                deviceClaimsHandler.OnDeviceClaimsNeedUpdate += controllerLogic.ForceDeviceClaimUpdate;
                return controllerLogic;
            },
            CreateSitesLogic = sessionProfile => new Components.Sites.SitesLogic(
                _vpnDriverFactory?.Invoke() ?? new PipeVpnDriver(_vpnDriverCommunicationFactory!),
                tokenProvider, certificateProvider, siteStatusProvider, userActionLifeCycleLogic, controllerApi,
                () => sessionProfile.IdentityProvider, new Components.LogPackageHandler(LogsDirectory), controllerApi.UploadLogsAsync,
                sessionProfile.ToLogString(), _appConfiguration.SystemInformationProvider, _appConfiguration.Fido2Handler),
            CreateOnBoardingHandler = loginData =>
                new ConnectOnBoardingOtpLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData,
                    _appConfiguration.Fido2Handler),
        };

        ILoginHandler CreateLoginHandler(LoginData loginData)
        {
            return profile.IdentityProvider switch
            {
                CredentialProvider credentialProvider => new ConnectCredentialsLoginHandler(actionCenter, appSettings,
                    controllerLoginApi, loginData, credentialProvider, secureStorage, profile.ExtractedId),
                SamlProvider samlProvider => new ConnectSamlLoginHandler(actionCenter, appSettings, controllerLoginApi,
                    loginData, samlProvider, providerHandlerFactory),
                IdentityProviders.CertificateProvider certificateIdentityProvider => new ConnectCertificateLoginHandler(actionCenter,
                    appSettings, controllerLoginApi, loginData, certificateIdentityProvider, secureStorage),
                _ => throw new NotSupportedException($"No login for {profile.IdentityProvider}."),
            };
        }

        Log.Debug($"Session parts made for {profile.ToLogString()}.");
        sessionLogic = new SessionLogic(profile, parts, secureStorage, CreateLoginHandler);

        // A controller of a profile group that cannot be reached hands over to the group's other
        // profiles: this session counts as unavailable from now, and the group is selected anew.
        Task<bool> FailoverAsync()
        {
            if (profile.Grouping == null || sessionLogic == null)
            {
                return Task.FromResult(false);
            }

            Log.Info($"Collective failover from {profile.ToLogString()}.");
            sessionLogic.UnavailableAt = DateTimeOffset.Now;
            statusProvider.MarkCollectiveFailoverPending();
            statusProvider.SetupLogic.RefreshSelectedProfile();
            return Task.FromResult(true);
        }

        controllerLoginApi.OnCollectiveFailoverTriggeredAsync += FailoverAsync;
        return Task.FromResult<ISessionLogic>(sessionLogic);
    }
}
