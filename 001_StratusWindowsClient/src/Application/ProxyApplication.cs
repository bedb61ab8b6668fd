/*
 * Runs the client in proxy mode. It builds a logic configuration around a proxy driver, migrates
 * user settings after an upgrade, and hosts the app behind a named UI pipe until the app exits.
 * SetupLog must be called before CreateConfiguration, because SetupLog creates the settings
 * manager that the configuration and the script handler receive. Until then that field is null.
 * Start takes a single-instance mutex, then RunLogic wires a pipe listener factory to the logic
 * factory and runs the app to completion. CheckUpdateAvailableAsync works with any update logic it
 * is given, but the configuration built here supplies a null one.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Cryptography;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Proxy;
using Shared.Ssl;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using System.Configuration;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;
using Stratus.WindowsClient.External;

namespace Stratus.WindowsClient.Application
{
    public class ProxyApplication : IWindowsApplication
    {
        private readonly ProxyOptions _proxyOptions;
        private SettingsManager _settingsManager = null!;

        public ProxyApplication(ProxyOptions proxyOptions)
        {
            this._proxyOptions = proxyOptions;
        }

        public async Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic updateLogic)
        {
            // With no pending update, the method returns false without starting the updater.
            if (!updateLogic.HasPendingVersionUpdate())
            {
                return false;
            }

            // Only the first tuple element, whether updating started, is used; the second is
            // discarded.
            var (isUpdating, _) = await updateLogic.StartUpdatingAsync()
                .ConfigureAwait(false);

            return isUpdating;
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            // The secure storage, device id retriever and update logic are created once here and
            // shared by the app configuration and the returned WindowsLogicConfiguration.
            var secureStorage = new SecureStorage(new CertificateManager("Evsatix"),
                new Keychain("Evsatix:"));
            var deviceIdRetriever = new RegistryFirstRetriever();
            var versionUpdateLogic = new NullVersionUpdateLogic();

            var scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new SystemInformation.Script.PowerShellScriptExtension(),
                new SystemInformation.Script.VbScriptExtension()
            };

            // _settingsManager is the instance created in SetupLog, so calling this first would
            // pass null. The external authentication handler gets a fixed false here, while
            // WindowsApplication passes the provider's multi-user state.
            var appConfiguration = new AppConfiguration(_settingsManager, secureStorage)
            {
                ShortcutHandler = new AlwaysAcceptShortcutHandler(),
                SystemInformationProvider =
                    new SystemInformationProvider(deviceIdRetriever),
                DemandClaimProvider =
                    new OnDemandClaimProvider(),
                DeviceScriptHandler =
                    new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
                PlatformTools = new UserPlatformTools(),
                Fido2Handler = new Fido2Handler(new Fido2OverUsbCommunication()),
                ExternalAuthenticationHandler = new WindowsExternalAuthenticationHandler(false)
            };

            // LogicFactory.Proxy receives a driver factory rather than a driver, so each call of
            // the lambda builds a new ProxyVpnDriver with its own WindowsProxyAutoConfig.
            var logicFactory = LogicFactory.Proxy(appConfiguration,
                () => new ProxyVpnDriver(new WindowsProxyAutoConfig()), versionUpdateLogic);
            return new WindowsLogicConfiguration
            {
                DeviceIdRetriever = deviceIdRetriever,
                VersionUpdateLogic = versionUpdateLogic,
                AppConfiguration = appConfiguration,
                LogicFactory = logicFactory,
                SecureStorage = secureStorage
            };
        }

        /// <summary>
        /// Read from the persisted application settings; MigrateAsync sets it to false once
        /// migration has run.
        /// </summary>
        public bool UpgradeRequired()
            => Settings.Default.UpgradeRequired;

        public async Task MigrateAsync()
        {
            // The shared migration runs before the user settings are upgraded.
            await Migration.MigrationShared.RunMigrationAsync(Migration.MigrateType.Application).ConfigureAwait(false);

            try
            {
                // ApplicationSettingsBase.Upgrade carries user settings over from the values
                // stored by a previous application version.
                Settings.Default.Upgrade();
            }
            catch (ConfigurationErrorsException ex)
            {
                Log.Warn($"Failed to upgrade user configuration because: {ex.Message}. Skipping upgrade.");
                // The exception names the configuration file that failed to load, and deleting it
                // keeps the next load from failing on the same file.
                Shared.Utility.Filesystem.RemoveFileIfExists(ex.Filename);
            }

            // Cleared and saved even when the upgrade failed, so the migration is not repeated on
            // the next start.
            Settings.Default.UpgradeRequired = false;
            Settings.Default.Save();
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            _settingsManager = new SettingsManager();
            // Takes whichever of the stored and passed levels has the lower enum value; a parsable
            // registry level then overrides both.
            Log.Level = _settingsManager.LogLevel < parsedLogLevel ? _settingsManager.LogLevel : parsedLogLevel;
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }

            // NoLogToFile drops the file sink and LogToConsole adds a console sink.
            // CompositeLogger receives null for any sink that is off, and the log file name here
            // is "lite".
            var fileLog = _proxyOptions.NoLogToFile
                ? null
                : new FileLog(ProgramPaths.GetLogsPath(), "lite");
            var consoleLog = _proxyOptions.LogToConsole ? new ConsoleLog(true) : null;
            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public int CheckRequirements(WindowsLogicConfiguration configuration)
        {
            // Uses the same device id requirement check as the regular client.
            return WindowsApplication.CheckRegularApplicationRequirements(configuration.DeviceIdRetriever);
        }

        public async Task<int> Start(WindowsLogicConfiguration windowsConfig)
        {
            // The named mutex is created owned. createdNew is false when a mutex with this name
            // already exists, and the using statement disposes it only after the app has exited.
            using var appMutex = new Mutex(true, "Evsatix", out var createdNew);
            if (!createdNew)
            {
                Log.Info("Another instance is already running. Quitting.");
                // A second instance aborts startup with an exception rather than a return code.
                throw new ApplicationException();
            }
            
            Log.Debug($"ApplicationVersion: {windowsConfig.AppConfiguration.SystemInformationProvider.GetClientVersion()}");
            // The config file path is resolved only when debug logging is on. A
            // ConfigurationException there is swallowed so it cannot stop startup.
            if (Log.IsDebugEnabled)
            {
                try
                {
                    string fileReport = ConfigurationManager
                        .OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming).FilePath;
                    Log.Debug($"ConfigurationFile '{fileReport}'");
                }
                catch (ConfigurationException)
                {
                }
            }

            // The 0 below is returned only after the app loop has finished.
            await RunLogic(_proxyOptions.UiPipeArgs, windowsConfig, _proxyOptions.Websocket);

            return 0;
        }

        private static async Task RunLogic(
            string pipeArgs,
            WindowsLogicConfiguration config,
            bool useWebsocket)
        {
            // The listener factory uses the pipe name from GetUiPipeName. The websocket override
            // gets the flag from the options, and both the listener and the override use the logic
            // factory's EmpowerLiveAppFactory.
            IServiceListenerFactory serviceListenerFactory = new PipeServiceListenerFactory(GetUiPipeName(pipeArgs),
                true, config.LogicFactory.EmpowerLiveAppFactory, "pipeServiceListener")
                .WithDebugWebsocketOverride(useWebsocket, true, config.LogicFactory.EmpowerLiveAppFactory);
            // The exception handler is registered before the App is created.
            App.RegisterAppExceptionHandler();
            // await using disposes the app asynchronously once RunUntilExit completes or throws.
            await using var app = new App(config.LogicFactory, serviceListenerFactory);
            await app.RunUntilExit().ConfigureAwait(false);
        }

        private static string GetUiPipeName(string pipeArgs)
        {
            // An empty argument gives the shared pipe name "evsatix.ui.global"; otherwise e.g.
            // "abc" gives "evsatix.ui.abc".
            if (string.IsNullOrEmpty(pipeArgs))
            {
                return string.Format("evsatix.ui.{0}", "global");
            }

            return string.Format("evsatix.ui.{0}", pipeArgs);
        }
    }
}
