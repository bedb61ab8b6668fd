/*
 * Builds and starts the Windows service variants of the client. Each class first assembles a
 * WindowsLogicConfiguration in CreateConfiguration: key storage, settings, a pipe client to the
 * driver, an AppConfiguration and a LogicFactory. Start then takes that configuration, opens a
 * named pipe server limited by the admin access rule, and hands a service object to
 * WindowsService.Start. HeadlessApplication chooses its platform tools and update logic by
 * Always-On detection. PlapApplication shares one impersonator across several components and keeps
 * fields that Start reads, so CreateConfiguration must run first on the same instance.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.Script;
using Stratus.WindowsClient.Updater;
using Shared.Cryptography;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;
using LogLevel = Shared.Debug.LogLevel;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// Headless application requires no user interface but configuration has to be configured manually on the computer.
    /// </summary>
    public class HeadlessApplication : BaseHeadlessApplication
    {
        /// <summary>
        /// Wires the parts in dependency order and cannot be reordered: the settings manager needs
        /// the secure storage, and the pipe client factory reads its connection timeout from those
        /// settings.
        /// </summary>
        public override WindowsLogicConfiguration CreateConfiguration()
        {
            // Script handlers given to DeviceScriptHandler; PlapApplication registers the same
            // two.
            var scriptExtensions = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            // One keychain instance backs both the secure storage and the settings manager, so
            // both work under the same key prefix.
            var keychain = new Keychain("EvsaTixService:");

            var secureStorage = new ServiceSecureStorage(new CertificateManager("Evsatix"), keychain);
            var configurationManager = new ServiceSettingsManager(secureStorage, keychain);

            var communicationFactory = new PipeClientFactory("evsatixdriver", configurationManager.TimeoutSettings.ConnectionTimeout);

            // Shortcuts go to DummyShortcutHandler, and the system information provider gets null
            // where PlapApplication passes its impersonator.
            var appConfiguration = new AppConfiguration(configurationManager, secureStorage)
            {
                ShortcutHandler = new DummyShortcutHandler(),
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever(), null),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(configurationManager, scriptExtensions)
            };

            IVersionUpdateLogic updateLogic;
            // Always-On detection decides both the platform tools and the update logic. Outside
            // that mode PlatformTools keeps whatever value AppConfiguration already holds, and
            // Start passes that value on to ServiceApp.
            if (appConfiguration.SystemInformationProvider.IsAlwaysOn())
            {
                Log.Info("Running in Always-On mode.");
                appConfiguration.PlatformTools = new AlwaysOnHeadlessPlatformTools();
                updateLogic = new WindowsAlwaysOnVersionUpdateLogic();
            }
            else
            {
                updateLogic = new WindowsHeadlessVersionUpdateLogic();
            }
            // ClientType.Headless tells the logic factory which client variant it serves;
            // ConfiguratorManager and SecureStorage are the same instances given to
            // AppConfiguration.
            return new WindowsLogicConfiguration
            {
                AppConfiguration = appConfiguration,
                LogicFactory = new LogicFactory(appConfiguration, communicationFactory, updateLogic, ClientType.Headless),
                ConfiguratorManager = configurationManager,
                SecureStorage = secureStorage
            };
        }

        /// <summary>
        /// Everything except the server pipe comes from the configuration built by
        /// CreateConfiguration.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override Task<int> Start(WindowsLogicConfiguration windowsConfig)
        {
            // The ACL holds only the admin access rule, so the service pipe grants exactly what
            // that rule allows.
            var pipeAcl = new List<PipeAccessRule>
            {
                PipeServerFactory.AdminAccessRule
            };

            var serverCommunicationFactory = new PipeServerFactory("evsatix.headless.service",
                pipeAcl,
                "evsatix.headless.service");

            var serviceApp = new ServiceApp(windowsConfig.LogicFactory.StatusProvider, serverCommunicationFactory, windowsConfig.ConfiguratorManager, windowsConfig.AppConfiguration.PlatformTools, windowsConfig.LogicFactory);
            WindowsService.Start(serviceApp, "Evsatix SDP Client Service");

            // Returns a completed task with exit code 0 once WindowsService.Start has returned.
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Service variant that also needs the UI executable path and passes user sessions to a login
    /// context handler.
    /// </summary>
    public class PlapApplication : BaseHeadlessApplication
    {
        /// <summary>
        /// Set in CreateConfiguration and read in Start, so Start depends on CreateConfiguration
        /// having run first.
        /// </summary>
        private string _uiPath;
        /// <summary>
        /// Read from the registry once, at construction, and passed to both the shortcut launcher
        /// and the login context factory.
        /// </summary>
        private readonly string _clientPath;
        /// <summary>
        /// One impersonator shared by the system information provider, the device claims handler
        /// and the UI pipe listener factory.
        /// </summary>
        private readonly PlapImpersonator _plapImpersonator = new PlapImpersonator();
        /// <summary>
        /// Also set in CreateConfiguration; Start hands it to UserLoginContextHandler.
        /// </summary>
        private ServiceSettingsManager _settingsManager;

        public PlapApplication()
        {
            _clientPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationServiceExecutable, RegistryView.Default);
        }

        public override WindowsLogicConfiguration CreateConfiguration()
        {
            // A null or empty UI path aborts configuration: the thread waits five seconds and then
            // throws ApplicationException.
            _uiPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable, RegistryView.Default);

            if (string.IsNullOrEmpty(_uiPath))
            {
                System.Threading.Thread.Sleep(5000);
                throw new System.ApplicationException("Could not locate UI install path");
            }

            var scriptExtensions = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            var keychain = new Keychain("EvsaTixService:");
            var secureStorage = new PlapSecureStorage(new CertificateManager("Evsatix"), keychain);
            _settingsManager = new ServiceSettingsManager(secureStorage, keychain);

            var communicationFactory = new PipeClientFactory("evsatixdriver", _settingsManager.TimeoutSettings.ConnectionTimeout);

            // Unlike the headless setup, shortcuts launch the client executable and device claims
            // go through the shared impersonator; the claims handler factory ignores its third
            // argument.
            var appConfiguration = new AppConfiguration(_settingsManager, secureStorage)
            {
                ShortcutHandler = new PlapShortcutLauncher(_clientPath),
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever(), _plapImpersonator),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensions),
                CreateDeviceClaimsHandler = (setup, config, _) =>
                    new PlapDeviceClaimsHandler(setup, config, _plapImpersonator)
            };

            // This variant always uses WindowsPlapVersionUpdateLogic; there is no Always-On
            // branch.
            var updateLogic = new WindowsPlapVersionUpdateLogic();
            return new WindowsLogicConfiguration
            {
                AppConfiguration = appConfiguration,
                LogicFactory = new LogicFactory(appConfiguration, communicationFactory, updateLogic, ClientType.Plap),
                ConfiguratorManager = _settingsManager,
                SecureStorage = secureStorage
            };
        }

        public override Task<int> Start(WindowsLogicConfiguration windowsConfig)
        {
            var statusProvider = windowsConfig.LogicFactory.StatusProvider;
            // The listener factory builds UI pipe names from the {0} pattern and reuses the logic
            // factory's EmpowerLiveAppFactory and the shared impersonator.
            var factory = new PlapPipeServiceListenerFactory(false, windowsConfig.LogicFactory.EmpowerLiveAppFactory, _plapImpersonator, "evsatix.plap.ui.{0}");
            var userLoginContext = new UserLoginContextFactory(factory, _uiPath, _clientPath);
            // PlapService and PlapWindowsService both receive this single handler instance, so
            // they share one login state.
            var userLoginContextHandler = new UserLoginContextHandler(statusProvider, userLoginContext, _settingsManager);
            var pipeAcl = new List<PipeAccessRule>
            {
                PipeServerFactory.AdminAccessRule
            };
            var serverCommunicationFactory = new PipeServerFactory("evsatix.plap.service", pipeAcl, "evsatix.plap.service");
            WindowsService.Start(new PlapWindowsService(new PlapService(statusProvider, windowsConfig.ConfiguratorManager, serverCommunicationFactory, windowsConfig.LogicFactory, userLoginContextHandler),
                userLoginContextHandler));

            return Task.FromResult(0);
        }
    }
}
