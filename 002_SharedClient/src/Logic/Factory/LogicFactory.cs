using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the client logic of one mode: the setup, the sessions and the status provider that
/// joins them to the UI.
/// </summary>
public class LogicFactory : IAsyncDisposable
{
    /// <param name="vpnDriverCommunicationFactory">Opens a channel to the VPN driver service.</param>
    public LogicFactory(AppConfiguration appConfiguration, ITextCommunicationFactory vpnDriverCommunicationFactory,
        IVersionUpdateLogic versionUpdateLogic, ClientType clientType = default)
        : this(appConfiguration, versionUpdateLogic, clientType,
            new SessionLogicFactory(appConfiguration, clientType, vpnDriverCommunicationFactory, null))
    {
    }

    private LogicFactory(AppConfiguration appConfiguration, IVersionUpdateLogic versionUpdateLogic, ClientType clientType,
        SessionLogicFactory sessionLogicFactory)
    {
        var settingsManager = appConfiguration.SettingsManager;
        var secureStorage = appConfiguration.SecureStorage;

        var sessionCollection = new SessionCollection();
        var setup = new Setup(secureStorage, settingsManager, sessionCollection);
        var setupLogic = new SetupLogic(setup, settingsManager,
            () => CreateControllerLoginApi(appConfiguration, setup, clientType));

        var appSettings = new AppSettings(clientType, setup)
        {
            AutoStart = settingsManager.AutoStart,
            AutoSaml = settingsManager.AutoSaml,
            PinCaching = settingsManager.PinCaching,
            NoIntroMessage = settingsManager.NoIntroMessage,
        };

        StatusProvider = new StatusProvider(setupLogic, new LogPackageHandler(LogsDirectory), settingsManager, secureStorage,
            appConfiguration.SystemInformationProvider, versionUpdateLogic, appSettings, sessionCollection);

        sessionLogicFactory.Attach(setup, StatusProvider);
        SessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, new NullClientIdleLogic());
        // Assigned once: the setter subscribes the status provider each time it runs.
        StatusProvider.SessionCollectionLogic = SessionCollectionLogic;
        StatusProvider.OnReady += () => (sessionCollection.CurrentSessionLogic as SessionLogic)?.Ready();

        EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, clientType == ClientType.Web);
    }

    /// <summary>
    /// The proxy client: its sessions reach the gateways through the proxy driver the factory
    /// makes, not through the VPN driver service.
    /// </summary>
    public static LogicFactory Proxy(AppConfiguration appConfiguration, Func<IVpnDriver> vpnDriverFactory,
        IVersionUpdateLogic versionUpdateLogic)
    {
        return new LogicFactory(appConfiguration, versionUpdateLogic, default,
            new SessionLogicFactory(appConfiguration, default, null, vpnDriverFactory));
    }

    public StatusProvider StatusProvider { get; }

    public SessionCollectionLogic SessionCollectionLogic { get; }

    public EmpowerLiveAppFactory EmpowerLiveAppFactory { get; }

    /// <summary>
    /// The folder the program's file logs are written to, which a log package is made from.
    /// </summary>
    private static string LogsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evsatix", "Logs");

    public async ValueTask DisposeAsync()
    {
        await SessionCollectionLogic.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The controller's login API, for a profile made from a controller URL.
    /// </summary>
    private static IControllerLoginApi CreateControllerLoginApi(AppConfiguration appConfiguration, Setup setup,
        ClientType clientType)
    {
        var secureStorage = appConfiguration.SecureStorage;
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var controllerApi = new ControllerApi(secureStorage, appConfiguration.SystemInformationProvider,
            certificateProvider, tokenProvider, setup,
            appConfiguration.CreateDeviceClaimsHandler(setup, appConfiguration, clientType), new OverrideSrcIpProvider(),
            appConfiguration.SettingsManager.TimeoutSettings.ConnectionTimeout);
        return new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);
    }
}
