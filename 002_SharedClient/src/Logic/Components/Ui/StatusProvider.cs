/*
 * Sits between the client's sessions, setup, settings and update logic and the UI. It forwards UI
 * commands inward and raises events outward. Whenever the session collection reports a change, the
 * handler subscriptions move to the new session's action center and details handler. Most state
 * changes end in SendCurrentState. With no current session, properties return per-instance
 * defaults or neutral values. Client update actions live in their own life cycle outside any
 * session and are merged into the pending list. SessionCollectionLogic must be assigned before the
 * members that use it are called.
 */
using Shared.Client.Logic.Components.Setup;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// This class functions as the bridge between the different handlers and the UI.
    /// All actions are invoked through this class.
    /// </summary>
    public class StatusProvider : IActionCenterConsumer
    {
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public readonly AppSettings AppSettings;
        public SetupLogic SetupLogic { get; }
        private readonly IVersionUpdateLogic _versionUpdateLogic;

        /// <summary>
        /// The client update action, which belongs to the client rather than to a session.
        /// </summary>
        private readonly UserActionLifeCycleLogic _updateUserActions = new();

        /// <summary>
        /// Assigned only through the setter below; members that read it throw
        /// NullReferenceException until then.
        /// </summary>
        private SessionCollectionLogic _sessionCollectionLogic;

        public SessionCollectionLogic SessionCollectionLogic
        {
            private get
            {
                return _sessionCollectionLogic;
            }

            // Each assignment subscribes to the new instance's state, profile-switch-finished and
            // profile-selected events. A selected profile id is stored as the settings manager's
            // Profile.
            set
            {
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                _sessionCollectionLogic.OnProfileSelected += profileId =>
                    {
                        _settingsManager.Profile = profileId;
                    };
            }
        }

        public bool IsSessionFallback()
        {
            return _sessionCollectionLogic.IsFallbackSession();
        }

        /// <summary>
        /// Set when ReloadWebProfiles arrives while the connection is not idle; Logout clears it
        /// and runs the postponed reload.
        /// </summary>
        private bool _profilesNeedReload;

        private readonly SessionCollection _sessionCollection;

        /// <summary>
        /// Wires the collaborators' events to this instance. The update life cycle gets its handler
        /// before the version update event is subscribed. Each update state change becomes an
        /// UpdateClientConsumable for that life cycle. Its pending-action changes reach the UI
        /// through NotifyOnPendingConsumerActionsUpdatedAsync.
        /// </summary>
        public StatusProvider(
            SetupLogic setupLogic,
            LogPackageHandler logPackageHandler,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            IVersionUpdateLogic versionUpdateLogic,
            AppSettings appSettings,
            SessionCollection sessionCollection)
        {
            SetupLogic = setupLogic;
            _versionUpdateLogic = versionUpdateLogic;
            _updateUserActions.AddHandler(new UpdateClientHandler(_updateUserActions));
            _updateUserActions.OnPendingUserActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
            _versionUpdateLogic.UpdateStateChangedAsync += result => _updateUserActions.ConsumeAsync(new UpdateClientConsumable(result));
            SetupLogic.OnSetupUpdated += SendCurrentState;

            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;

            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;

            _systemInformationProvider = systemInformationProvider;

            AppSettings = appSettings;

            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        /// <summary>
        /// Session actions come first, then client update actions. With no current session only the
        /// update actions remain: for example, no session and one pending update gives a one-item
        /// list.
        /// </summary>
        public List<IAction> GetPendingConsumerActions()
        {
            return [.. ActionCenter?.GetPendingConsumerActions() ?? [], .. _updateUserActions.GetPendingUserActions()];
        }

        public IUserAction GetUserActionFromId(string id)
        {
            // The current session's action center is asked first. The update life cycle answers
            // when there is no session or the session returns null.
            return ActionCenter?.GetUserActionFromId(id) ?? _updateUserActions.GetUserActionFromId(id);
        }

        public void HandleIsClientUpdatingState(bool isUpdating)
        {
            AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
            SendCurrentState();
        }

        private void HandleOnStartProfileSwitch()
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Switching,
                Timestamp = DateTime.Now,
            };
            SendCurrentState();
        }

        private void HandleOnFinishProfileSwitch()
        {
            // Only a switch still marked Switching moves to Done with a new timestamp; any other
            // status, including an earlier Done, stays as it was.
            if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
            {
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation
                {
                    SwitchingStatus = ProfileSwitching.Done,
                    Timestamp = DateTime.Now,
                };
            }
        }

        /// <summary>
        /// Outward notifications for the UI; several are forwarded from session, details handler or
        /// update events through the Notify methods below.
        /// </summary>
        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;
        public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event LogoutDelegate OnLogout;
        public event Action OnWebStatusUpdated;

        /// <summary>
        /// Fallbacks returned when no session is current, so AppShortcutStore, ClientSettings and
        /// SessionDetailsHandler are never null.
        /// </summary>
        private readonly AppShortcutStore _defaultShortcutStore = new();
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();
        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();

        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;

        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

        private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

        public string HelpUrl => CurrentSessionLogic?.HelpUrl;

        public bool ShouldAutoLogin { get; set; } = false;

        /// <summary>
        /// Unlike its neighbours this dereferences the current session directly, so a current
        /// session is required.
        /// </summary>
        public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping != null;

        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

        /// <summary>
        /// First detaches from the action center and details handler that the properties resolve to
        /// at that moment. With no current session that means only the default details handler.
        /// Then it attaches to the incoming session's ones. A null incoming session stops after
        /// detaching, so no session events stay wired.
        /// </summary>
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }

            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }

            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Web status listeners are told at once, so they can refresh for the new session.
            OnWebStatusUpdated?.Invoke();

            Log.Debug("Session has been updated");

            // Mirrors the four removals above: pending actions, web links, SAML links and state
            // requests from the new session reach this instance.
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        /// <summary>
        /// Idle when no session is current; ReloadWebProfiles uses Idle to decide whether to reload
        /// at once.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? Ui.ConnectionStatus.Idle;

        public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");

            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Logs out through the session collection logic, then runs a web profile reload that
        /// ReloadWebProfiles had postponed. For example, a reload signal during an active
        /// connection sets the flag, and this call clears it and reloads once. The flag is cleared
        /// before the reload starts, so a second Logout does not repeat it.
        /// </summary>
        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");
            _sessionCollectionLogic.Logout(clearCredentials, null);
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        /// <summary>
        /// Suspend waits for the async suspend to finish, then raises OnSuspendOrResume followed by
        /// a state update; Resume does the same synchronously.
        /// </summary>
        public async Task SuspendAsync()
        {
            Log.Debug("Suspending");

            await SessionCollectionLogic.SuspendAsync();

            NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug("Resuming");

            SessionCollectionLogic.Resume();

            NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");

            OnShutdown?.Invoke();
        }

        public void SwitchProfile(string id)
        {
            Log.Debug("Switch profile " + id);

            SetupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection()
        {
            _sessionCollectionLogic.AbortProfileSelection();
        }

        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        public void MarkCollectiveFailoverPending()
        {
            _sessionCollectionLogic.MarkFailoverPending();
        }

        public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic.FailoverJustCompleted;

        public void ClearCollectiveFailoverJustCompleted()
        {
            _sessionCollectionLogic.ClearFailoverJustCompleted();
        }

        public DateTimeOffset GetFirstUnavailableAtInGroup()
        {
            return _sessionCollectionLogic.GetFirstUnavailableAtInGroup();
        }

        /// <summary>
        /// Reloads at once when the connection is idle. Otherwise it only sets _profilesNeedReload,
        /// and the reload waits for the next Logout.
        /// </summary>
        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");
            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync();
            }
            else
            {
                _profilesNeedReload = true;
            }
        }

        public void ClearProfiles()
        {
            foreach (var profile in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(profile);
            }
        }

        /// <summary>
        /// Secure storage is wiped before the settings manager; the in-memory AppSettings values
        /// are not reset here.
        /// </summary>
        public void WipeData()
        {
            Log.Debug("Wiping data");

            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// Handles the UI's ready signal. A non-empty stored settings blob is saved into secure
        /// storage first. AutoSaml and NoIntroMessage are then read back from the settings manager
        /// into AppSettings. A set NoIntroMessage also marks the portal banner as shown on the
        /// current or default session details. Auto-login comes from the parameters, then OnReady
        /// fires and state is published.
        /// </summary>
        public void Ready(ReadyParams readyParams)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("NotifyOnReady with '" + Serializer.ToJson(readyParams) + "'");
            }

            Log.Trace("Received ready");
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);

                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                if (AppSettings.NoIntroMessage)
                {
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            ShouldAutoLogin = readyParams.AutoLogin;
            OnReady?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Forgetting drops the stored credentials of the selected profile; keeping leaves them.
        /// </summary>
        public void SetKeepCredentials(bool keepCredentials)
        {
            var profileId = _sessionCollection.SelectedProfile?.ExtractedId;
            if (!keepCredentials && profileId != null)
            {
                _secureStorage.RemoveCredentials(profileId);
            }
        }

        /// <summary>
        /// Drops the credentials stored for a profile, as when the UI removes it.
        /// </summary>
        public void RemoveStoredCredentials(string profileId)
        {
            _secureStorage.RemoveCredentials(profileId);
        }

        /// <summary>
        /// Each setter changes AppSettings in memory first; UpdateSettings then persists the value
        /// and publishes state. As a service, for example, SetAutoSaml(true) leaves
        /// AppSettings.AutoSaml true, but nothing is stored and no state is sent.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        public void SetLocale(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            Resources.I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Locale, OS, device id and browser go to the system information provider, and the host is
        /// kept in AppSettings; version is only logged.
        /// </summary>
        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");

            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            AppSettings.BrowserHost = host;
        }

        public Task<string> SaveLogsAsync()
        {
            return _logPackageHandler.SaveLogsAsync();
        }

        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set
            {
                _settingsManager.ProfilesControlledByAdminCollectives = value;
            }
        }

        public void PortalIntroductionShown()
        {
            SessionCollectionLogic.PortalBannerShown();
        }

        public void SendStoredSettings(string secureStorageBlob)
        {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        /// <summary>
        /// Copies the four persisted flags into the settings manager. As a service it returns
        /// before doing anything, including the PIN removal and the state update. When pin caching
        /// is off and the selected profile's provider is a CertificateProvider, its certificate's
        /// cached PIN is removed. Any other provider type, or no selected profile, skips that step.
        /// </summary>
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");

            if (_settingsManager.IsService)
            {
                return;
            }

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            if (!settings.PinCaching)
            {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }
            SendCurrentState();
        }

        /// <summary>
        /// The null-conditional covers the whole chain, so no current session gives null.
        /// </summary>
        public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

        private void NotifyOnSuspendOrResume()
        {
            Log.Trace("[NotifyOnSuspendOrResume]");

            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Marks the client as updating and publishes that before awaiting the update. Success
        /// clears any earlier error but leaves IsClientUpdating true. Failure records the error
        /// text and clears the updating flag. Either way state is published again and the result is
        /// returned unchanged.
        /// </summary>
        public async Task<(bool value, ErrorMessage errorMessage)> StartUpdatingAsync()
        {

            AppSettings.UpdateClientData.IsClientUpdating = true;
            SendCurrentState();

            var (value, errorMessage) = await _versionUpdateLogic.StartUpdatingAsync();

            if (value)
            {
                AppSettings.UpdateClientData.HasError = false;
                AppSettings.UpdateClientData.ErrorMessage = null;
            }
            else
            {
                AppSettings.UpdateClientData.HasError = true;
                AppSettings.UpdateClientData.ErrorMessage = errorMessage.Message;
                AppSettings.UpdateClientData.IsClientUpdating = false;
            }
            SendCurrentState();

            return (value, errorMessage);
        }

        public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

        /// <summary>
        /// A controller offered a client version: a version newer than this one is downloaded.
        /// </summary>
        public async Task OfferClientUpdateAsync(ClientUpdateContract clientUpdate)
        {
            // Compares with System.Version, where unset parts rank lowest. An offer of "2.1.0"
            // against a running "2.1" updates, but "2.0.9" against "2.1" does not. An unparsable
            // version on either side stops the update.
            var currentVersion = _systemInformationProvider.GetClientVersion();
            if (!System.Version.TryParse(clientUpdate.Version, out var offered) ||
                !System.Version.TryParse(currentVersion, out var current) || offered <= current)
            {
                Log.Debug($"Client version '{clientUpdate.Version}' offered, running '{currentVersion}': no update.");
                return;
            }

            Log.Info($"Client version '{clientUpdate.Version}' offered, running '{currentVersion}': updating from '{clientUpdate.DownloadUrl}'.");
            await _versionUpdateLogic.TriggerVersionUpdateAsync(clientUpdate.DownloadUrl, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns without publishing state when the settings or the collective identifier is null.
        /// Applying directly switches auto-login on, and nothing here switches it off. If
        /// SetupLogic accepts the configuration, a user action is added whose callback applies the
        /// configurations from disk. Otherwise any such pending action is removed.
        /// </summary>
        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");

            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            if (applyProfilesDirectly)
            {
               ShouldAutoLogin = true;
            }

            if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
            {
                await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
            }

            SendCurrentState();
        } 

        /// <summary>
        /// Awaits all async subscribers through AsyncEvent, then publishes state. The update life
        /// cycle and the current session's action center both raise this.
        /// </summary>
        private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

            await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
            SendCurrentState();
        }

        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace("[NotifyOnSendSamlLink]");

            // With no app instance, only the first subscriber gets the link, called late-bound
            // with a null instance. With an instance, every subscriber gets it. For example, with
            // two subscribers and a null instance, only the one added first is called.
            if (instance == null)
            {
                var handler = OnSendSamlLink?.GetInvocationList().FirstOrDefault();
                handler?.DynamicInvoke(url, null);
                return;
            }
            
            OnSendSamlLink?.Invoke(url, instance);
        }

        private void NotifyOnWebStatusUpdated()
        {
            OnWebStatusUpdated?.Invoke();
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");

            OnSendWeblink?.Invoke(url);
        }

        /// <summary>
        /// The current session, if any, writes extra info into the temp directory; the session's or
        /// the default shortcut store is returned.
        /// </summary>
        private AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }
    }
}
