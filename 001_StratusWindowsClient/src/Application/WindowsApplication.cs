/*
 * Runs the regular desktop client. It sets up logging and settings, migrates user settings after
 * an upgrade, picks the update logic and multi-user state from the registry, and hosts the app
 * behind a named UI pipe. SetupLog must run first, because it creates the settings manager that
 * CreateConfiguration passes to the update logic, the driver pipe timeout, the app configuration
 * and the script handler. CreateConfiguration connects the logic factory to a driver pipe named
 * "evsatixdriver". Start enforces a single instance with a named mutex and then waits in RunLogic
 * until the app exits. ProxyApplication reuses the device id requirement check from here.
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
using Shared.Ssl;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Registry;
using System.Configuration;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;
using Stratus.WindowsClient.External;

namespace Stratus.WindowsClient.Application
{
    public class WindowsApplication : IWindowsApplication
    {
        private readonly ClientOptions _clientOptions;
        private SettingsManager _settingsManager = null!;

        public WindowsApplication(ClientOptions clientOptions)
        {
            this._clientOptions = clientOptions;
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            _settingsManager = new SettingsManager();
            // Takes the lower enum value of the stored and passed levels; a parsable registry
            // level then replaces it.
            Log.Level = _settingsManager.LogLevel < parsedLogLevel ? _settingsManager.LogLevel : parsedLogLevel;
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }


            // The log file name here is "log"; either sink may be null when its option is off.
            var fileLog = _clientOptions.NoLogToFile ? null : new FileLog(ProgramPaths.GetLogsPath(), "log");
            var consoleLog = _clientOptions.LogToConsole ? new ConsoleLog(true) : null;
            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public bool UpgradeRequired()
            => Settings.Default.UpgradeRequired;

        public async Task MigrateAsync()
        {
            Log.Debug("Removing install downloaded files");
            // Cleanup is started in the background and not awaited, so migration proceeds while
            // old downloads are deleted.
            RunCleanUpAutoUpdate();

            await MigrationShared.RunMigrationAsync(MigrateType.Application).ConfigureAwait(false);

            // Reload re-reads the stored settings, so values cached before the shared migration
            // are not carried into Upgrade.
            Settings.Default.Reload();
            try
            {
                Settings.Default.Upgrade();
            }
            catch (ConfigurationErrorsException ex)
            {
                Log.Warn($"Failed to upgrade user configuration because: {ex.Message}. Skipping upgrade.");
                // Deleting the configuration file named by the exception keeps the next load from
                // failing on the same file.
                Shared.Utility.Filesystem.RemoveFileIfExists(ex.Filename);
            }

            Settings.Default.UpgradeRequired = false;
            // Both flags are cleared even when the upgrade failed, so a pending-update marker from
            // the old version does not survive migration.
            Settings.Default.HasPendingVersionUpdate = false;
            Settings.Default.Save();
            Log.Debug("Migration finished");
        }

        private static void RunCleanUpAutoUpdate()
        {
            _ = Task.Run(() =>
            {
                // Any exception from the deletion is logged and dropped, since nothing awaits this
                // task.
                var folderPath = ProgramPaths.TempEvsaTixPath;
                try
                {
                    Shared.Utility.Filesystem.RemoveFilesInFolder(folderPath);
                }
                catch (Exception)
                {
                    Log.Warn($"Failed to clean download folder '{folderPath}'.");
                }
            });
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            Log.Debug("Create configuration");
            var secureStorage = new SecureStorage(new CertificateManager("Evsatix"),
                new Keychain("Evsatix:"));
            var deviceIdRetriever = new RegistryFirstRetriever();
            var systemInformationProvider = new SystemInformationProvider(deviceIdRetriever);

            IVersionUpdateLogic versionUpdateLogic;
            // A registry updater flag equal to 1 wins. Otherwise an always-on device also gets the
            // Windows update logic, with the headless service acting as updater. Any other case
            // gets the null logic. Example: flag 0 and IsAlwaysOn true gives
            // WindowsVersionUpdateLogic.
            if (RegistryManager.ReadRegValueInt(RegistryQueries.RegistryUpdaterIsEnabled) == 1)
            {
                Log.Info("Client running with update service");
                versionUpdateLogic = new WindowsVersionUpdateLogic(_settingsManager, ProgramPaths.TempEvsaTixPath);
            } else if (systemInformationProvider.IsAlwaysOn())
            {
                Log.Info("Client running with headless service acting as update service");
                versionUpdateLogic = new WindowsVersionUpdateLogic(_settingsManager, ProgramPaths.TempEvsaTixPath);
            }
            else
            {
                Log.Info("Client running without update service");
                versionUpdateLogic = new NullVersionUpdateLogic();
            }
            
            bool multiUser = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationMultiUser) == 1;
            // The driver enable call runs whether or not the multi-user flag is set; here its
            // result only decides what is logged.
            SslWrapper.ShimMumResult driverStatus = SslWrapper.shim_mum_enable();
            // Flag set and Success logs info, and flag set with any other result warns. Flag not
            // set warns unless the result is NotInstalled, so Success without the flag also warns.
            if (multiUser && driverStatus == SslWrapper.ShimMumResult.Success)
            {
                Log.Info("Client running in multi-user mode");
            }
            else if (multiUser)
            {
                Log.Warn($"Client installed as multi-user, but multi-user filter driver fails to load: {driverStatus}");
            }
            else if (driverStatus != SslWrapper.ShimMumResult.NotInstalled)
            {
                Log.Warn($"Client not installed as multi-user, but multi-user filter driver install present: {driverStatus}");
            }

            var scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new SystemInformation.Script.PowerShellScriptExtension(),
                new SystemInformation.Script.VbScriptExtension()
            };

            // The driver pipe client uses the connection timeout from the settings manager.
            var pipeClientFactory = new PipeClientFactory("evsatixdriver", _settingsManager.TimeoutSettings.ConnectionTimeout);
            // The external authentication handler gets the provider's IsMultiUser result, not the
            // registry flag read above.
            var appConfiguration = new AppConfiguration(_settingsManager, secureStorage)
            {
                ShortcutHandler = new AlwaysAcceptShortcutHandler(),
                SystemInformationProvider = systemInformationProvider,
                DemandClaimProvider =
                    new OnDemandClaimProvider(),
                DeviceScriptHandler =
                    new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
                PlatformTools = new UserPlatformTools(),
                Fido2Handler = new Fido2Handler(new Fido2OverUsbCommunication()),
                ExternalAuthenticationHandler = new WindowsExternalAuthenticationHandler(systemInformationProvider.IsMultiUser())
            };

            // Unlike proxy mode, the logic factory is built with the driver pipe client factory.
            var logicFactory = new LogicFactory(appConfiguration, pipeClientFactory, versionUpdateLogic);
            return new WindowsLogicConfiguration
            {
                DeviceIdRetriever = deviceIdRetriever,
                VersionUpdateLogic = versionUpdateLogic,
                AppConfiguration = appConfiguration,
                LogicFactory = logicFactory,
                SecureStorage = secureStorage
            };
        }

        public async Task<bool> CheckUpdateAvailableAsync(IVersionUpdateLogic versionLogic)
        {
            // Without a pending update, nothing is started and false is returned.
            if (!versionLogic.HasPendingVersionUpdate())
            {
                return false;
            }

            // Only whether updating started is returned; the second tuple element is ignored.
            var (isUpdating, _) = await versionLogic.StartUpdatingAsync().ConfigureAwait(false);
            return isUpdating;
        }

        public int CheckRequirements(WindowsLogicConfiguration configuration)
        {
            return CheckRegularApplicationRequirements(configuration.DeviceIdRetriever);
        }

        /// <summary>
        /// Public and static so ProxyApplication can run the same check; the int is the device id
        /// check's result.
        /// </summary>
        public static int CheckRegularApplicationRequirements(IDeviceIdRetriever deviceIdRetriever)
        {
            return WindowsRequirementsCheck.DeviceId(deviceIdRetriever);
        }

        public async Task<int> Start(WindowsLogicConfiguration windowsConfig)
        {
            // Created owned. createdNew is false if a mutex with this name already exists,
            // including one held by a proxy-mode instance, which uses the same name.
            using var appMutex = new Mutex(true, "Evsatix", out var createdNew);
            if (!createdNew)
            {
                Log.Info("Another instance is already running. Quitting.");
                // The duplicate instance ends with an exception, not an exit code.
                throw new ApplicationException();
            }

            Log.Debug($"ApplicationVersion: {windowsConfig.AppConfiguration.SystemInformationProvider.GetClientVersion()}");
            // The configuration path is looked up only for debug logging, and a
            // ConfigurationException there is ignored.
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

            // Returns 0 only after the app has run to exit, and the mutex is disposed after that.
            await RunLogic(_clientOptions.UiPipeArgs, windowsConfig, _clientOptions.Websocket);

            return 0;
        }

        private static async Task RunLogic(
            string pipeArgs,
            WindowsLogicConfiguration config,
            bool useWebsocket)
        {
            // The UI pipe name comes from GetUiPipeName. The debug websocket override and the pipe
            // listener both use the logic factory's EmpowerLiveAppFactory.
            IServiceListenerFactory serviceListenerFactory = new PipeServiceListenerFactory(GetUiPipeName(pipeArgs),
                true, config.LogicFactory.EmpowerLiveAppFactory, "pipeServiceListener")
                .WithDebugWebsocketOverride(useWebsocket, true, config.LogicFactory.EmpowerLiveAppFactory);
            App.RegisterAppExceptionHandler();
            // await using disposes the app asynchronously once RunUntilExit completes or throws.
            await using var app = new App(config.LogicFactory, serviceListenerFactory);
            await app.RunUntilExit().ConfigureAwait(false);
        }

        private static string GetUiPipeName(string pipeArgs)
        {
            // Empty argument gives "evsatix.ui.global"; otherwise e.g. "abc" gives
            // "evsatix.ui.abc".
            if (string.IsNullOrEmpty(pipeArgs))
            {
                return string.Format("evsatix.ui.{0}", "global");
            }

            return string.Format("evsatix.ui.{0}", pipeArgs);

        }
    }
}
