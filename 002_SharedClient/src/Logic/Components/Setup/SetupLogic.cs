/*
 * SetupLogic turns every change to the client's profile setup into an unstarted task on one
 * concurrent queue, and Process drains that queue on the caller's thread, running each task there
 * and raising OnSetupUpdated after each one. Methods ending in Async raise OnSetupWillBeUpdated
 * when they queue work, not when it runs. Profiles are created by validating a controller URL,
 * initializing a controller login API and storing the result in Setup. Collective profile
 * configurations are either applied now through the queue or stored and applied during the next
 * retrieval. In service or web mode, an idle queue plus an expired retry timer queues another
 * retrieval.
 */
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Setup;

public class SetupLogic
{
    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;
    private readonly ConcurrentQueue<Task> _taskProcessingQueue = new ConcurrentQueue<Task>();

    /// <summary>
    /// Starts inactive. RetrieveSetupAsync restarts it in service or web mode, and a successful
    /// profile creation resets it. Process checks it only while the queue is empty.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;

    public delegate void InitializeSetupResult(string errorMessage);

    public delegate void SetupUpdated();

    public event Action OnSetupWillBeUpdated;
    public event SetupUpdated OnSetupUpdated;
    public event InitializeSetupResult OnInitializeSetupResult; 

    public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;

        _headlessRetryTimer = new RetryTimerIncreasing(1, 30,
            RetryTimer.Behavior.Inactive);

        // Only queues the first retrieval. Nothing runs until the owner calls Process.
        RetrieveSetupAsync();
    }

    public void RetrieveSetupAsync()
    {
        _taskProcessingQueue.Enqueue(new Task(() =>
        {            
            // Re-arming the timer on each retrieval lets Process queue the next periodic retrieval
            // once this one has finished and the timer expires.
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
            }
            
            // Pending configurations from disk are applied before Preload, so the profile list
            // read below already contains them.
            ApplyProfileConfigurationsFromDisk();
            _currentSetup.Preload();

            var profileIds = _currentSetup.Profiles.Select(p => p.ExtractedId).ToList();
            var selectedProfileId = _settingsManager.Profile;

            // If we don't have any profiles, maybe we have a stored setup.
            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                InitializeSetup();
                return;
            }

            // Fallback, if we don't have the selected profile anymore, we change to the first one
            if (!profileIds.Contains(selectedProfileId))
            {
                // Example: the profiles are a and b and the stored selection is c. Then a is
                // chosen and written back to the settings, so later passes agree.
                var newProfileId = profileIds.First();
                _settingsManager.Profile = newProfileId;
                selectedProfileId = newProfileId;
            }

            // The periodic pass of a service re-selects only a changed profile.
            if (_currentSetup.SelectedProfile?.ExtractedId != selectedProfileId)
            {
                // SetProfile is skipped when the current selection already matches, so a periodic
                // service pass does not reload an unchanged profile.
                _currentSetup.SetProfile(selectedProfileId);
            }
        }));

        // Listeners learn of the pending update now. The queued work runs only on the next Process
        // call.
        OnSetupWillBeUpdated?.Invoke();
    }

    public bool WillMigrate { get; private set; }

    private void InitializeSetup()
    {
        // Clearing the message first means one that is set later can only come from this run's
        // validation or creation.
        _currentSetup.ErrorMessage = null;
        // The candidates are the default profiles plus the stored controller URL. Null or empty
        // entries are dropped, and each remaining one must pass CheckProfile, which records a
        // user-facing error when it rejects one.
        var defaultProfiles = _settingsManager.DefaultProfiles ?? new List<string>();
        var storedControllerUrl = _settingsManager.ControllerUrl?.ToString();
        var validConfiguredProfiles = defaultProfiles
            .Append(storedControllerUrl)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x)).ToList();

        if (!validConfiguredProfiles.Any())
        {
            Log.Info("No setup is stored.");
            // Something was configured but nothing passed validation, which is reported as an
            // error. Nothing configured at all gets a separate message.
            if (defaultProfiles.Any() || !string.IsNullOrEmpty(storedControllerUrl))
            {
                // The ??= keeps the specific error CheckProfile stored. The generic invalid-URL
                // text is used only when that error was null.
                _currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
                return;
            }

            OnInitializeSetupResult?.Invoke("No profiles configured.");
            return;
        }

        Log.Info("Found stored default profile(s).");
        // WillMigrate is set as soon as any candidate is valid, even if every creation below
        // fails.
        WillMigrate = true;
        var createdProfiles = new List<Profile>();
        foreach (var validConfiguredProfile in validConfiguredProfiles)
        {
            try
            {
                // Each failure is caught here so one bad URL does not stop the rest. When several
                // fail, the last error message wins.
                createdProfiles.Add(CreateProfile(validConfiguredProfile));
            }
            catch (ErrorMessageException e)
            {
                _currentSetup.ErrorMessage = e.ErrorMessage.Message;
            }
        }

        if (createdProfiles.Count > 0)
        {
            _currentSetup.Preload();
            // Prefers the created profile whose id matches the stored selection, otherwise the
            // last one created.
            var selectedProfile = createdProfiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ??
                                  createdProfiles.Last();
            _currentSetup.SetProfile(selectedProfile);
        }

        // A null message signals that initialization succeeded without errors.
        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    /// <summary>
    /// Returns true when the URL is acceptable given the collectives that currently control
    /// profiles. Otherwise it logs the reason, stores the user-facing error on the setup and
    /// returns false.
    /// </summary>
    private bool CheckProfile(string url)
    {
        try
        {
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives,
                out _);
        }
        catch (UrlException e)
        {
            if (e.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn(
                    "Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(e.Message);
            }

            _currentSetup.ErrorMessage = e.UserFriendlyError;
            return false;
        }

        return true;
    }

    public Task AcceptUserApprovalAsync()
    {
        // The returned task completes only once Process dequeues and runs it. Any exception is
        // kept in the task.
        var task = new Task(() => { _currentSetup.AcceptUserApproval(); });
        _taskProcessingQueue.Enqueue(task);
        return task;
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _currentSetup.FindProfile(controllerUrl, identityProviderName);
    }

    public IList<Profile> ListProfiles()
    {
        return _currentSetup.FetchAllProfiles();
    }

    public Task<Profile> CreateNewProfileAsync(string url)
    {
        // Creation, selection and synchronization all run inside one queued task, so the caller's
        // Task<Profile> carries the new profile or the failure.
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task<Profile>(() =>
        {
            var createdProfile = CreateProfile(url);
            _currentSetup.SetProfile(createdProfile);
            _currentSetup.SynchronizeProfile(createdProfile);
            return createdProfile;
        });
        _taskProcessingQueue.Enqueue(task);

        return task;
    }

    private Profile CreateProfile(string url)
    {
        Log.Info("Creating a profile.");
        try
        {
            // Gathers the distinct non-empty collectives that configured existing profiles, so the
            // validator can enforce their control over new URLs.
            var collectiveStates = _currentSetup.FetchAllProfiles()
                .Select(x => x.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            // Do this to figure out if we have a CA fingerprint embedded in the URL.
            var controllerUrl =
                    UrlFormatter.ValidateControllerUrl(url, collectiveStates, out var parsedUrlConfigContract);
            
            // Validation also parses a config contract from the URL, which supplies the SPA flag,
            // CA fingerprints, identity provider name and optional profile name.
            var profileControllerUrl = new ControllerUrl(controllerUrl, parsedUrlConfigContract.Spa);

            // The login API is disposed when CreateProfile returns or throws.
            using var controller = _controllerLoginApiFactory();
            controller.InitializeController(profileControllerUrl,
                parsedUrlConfigContract.CaFingerprint, 
                parsedUrlConfigContract.IdentityProviderName, 
                parsedUrlConfigContract.NextCaFingerprint,
                out var identityProvider,
                out var newCertificate, 
                out var newCertificateFingerprint
                );
            
            // Without a profile name in the URL, the name is host plus identity provider, e.g.
            // host h and provider p give h-p. A fingerprint returned by controller initialization
            // takes precedence over the one in the URL.
            var profile = new Profile( 
                parsedUrlConfigContract.ProfileName ?? (controllerUrl.Host + "-" + identityProvider.Name),
                profileControllerUrl,
                newCertificateFingerprint ?? parsedUrlConfigContract.CaFingerprint,
                identityProvider);

            _currentSetup.StoreProfile(profile, newCertificate); 
            _headlessRetryTimer.Reset();
            return profile;
        }
        catch (UrlException e)
        {
            Log.Info(e.Message);
            // URL problems become ErrorMessageException carrying the user-friendly text, which
            // callers such as InitializeSetup catch per URL. Other exceptions are logged and
            // rethrown unchanged.
            throw new ErrorMessageException(e.UserFriendlyError);
        }
        catch (Exception e)
        {
            Log.Warn("Failed to create profile: " + e.Message);
            throw;
        }
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        var task = new Task(ApplyProfileConfigurationsFromDisk);
        _taskProcessingQueue.Enqueue(task);
        OnSetupWillBeUpdated?.Invoke();
        return task;
    }

    private void ApplyProfileConfigurationsFromDisk()
    {
        // Each stored configuration is applied on its own, and a failure is logged without
        // stopping the others.
        foreach (var (identifier, contracts) in _currentSetup.GetAndDeleteProfileConfigurations())
        {
            try
            {
                ApplyProfileConfiguration(contracts.ToProfileConfigurations(), identifier);
            }
            catch (Exception e)
            {
                Log.Error("Failed to apply profile configuration: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Handle incoming profile configuration
    /// </summary>
    /// <param name="profileSettings">Profile configuration from network or disk</param>
    /// <param name="applyProfilesDirectly">Control if client shall apply profiles directly or if its from disk during initialization</param>
    /// <returns>True if the configuration should be announced to the user</returns>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        // A collective that gives up admin control is released: its marker is removed from
        // profiles with that CA fingerprint, and the fingerprint is dropped from the controlled
        // list that URL validation uses.
        if (!profileSettings.ControlledByAdmin)
        {
            _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives =
                _settingsManager.ProfilesControlledByAdminCollectives.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
            return false;
        }

        var profileConfigurations = profileSettings.Profiles.ToProfileConfigurations();
        var profiles = _currentSetup.Profiles;

        try
        {
            // The configuration matters only when it adds profiles, updates profiles of this
            // collective, conflicts with profiles the user added or removes profiles.
            if (profileConfigurations.SelectNewProfiles(profiles).Any() ||
                profileConfigurations.SelectProfilesToBeUpdated(profiles, configuringCollectiveIdentifier.CaFingerprint)
                    .Any() ||
                profiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any() ||
                profiles.SelectRemovedProfiles(profileConfigurations, configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                if (applyProfilesDirectly)
                {
                    // The returned task is not awaited, so the method falls through and returns
                    // false. The change is applied on a later Process call.
                    ApplyProfileConfigurationAsync(profileConfigurations, configuringCollectiveIdentifier);
                }
                else
                {
                    _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier,
                        profileSettings.Profiles);

                    // Stored changes are announced to the user unless the collective marked them
                    // silent.
                    return !profileSettings.Silent;
                }
            }
            else
            {
                // Nothing would change, so stored configurations are deleted instead of being
                // applied later.
                _currentSetup.DeleteProfileConfigurations();
            }
        }
        catch (ArgumentException e)
        {
            Log.Error("Failed to receive profile configuration: " + e.Message);
        }

        return false;
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() => { ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier); });
        _taskProcessingQueue.Enqueue(task);
        return task;
    }

    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");
        // Registering the collective first means profile creation and validation from now on treat
        // its profiles as admin-controlled.
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives
            .AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);

        var currentProfiles = _currentSetup.FetchAllProfiles().ToList();
        var modifiedProfiles = new List<Profile>();
        var newProfiles = new List<ProfileConfiguration>();

        var profilesDistinctFromUser = configuredProfiles.SelectNewProfiles(currentProfiles);
        var configuredProfilesModifiedByUser = configuredProfiles.SelectProfilesToBeUpdated(currentProfiles, configuringCollectiveIdentifier.CaFingerprint);
        var profilesAddedByUser = currentProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        var profilesToBeRemoved =
            currentProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

        newProfiles.AddRange(profilesDistinctFromUser);
        modifiedProfiles.AddRange(configuredProfilesModifiedByUser);

        // User-added profiles are reconciled as follows. With no matching configuration they are
        // removed. With the same identity provider, ignoring case, they are adopted and keep their
        // existing provider object. With a different provider, the configuration is initialized as
        // a new profile.
        foreach (var profile in profilesAddedByUser)
        {
            var configuredProfile =
                configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));
            if (configuredProfile == null)
            {
                profilesToBeRemoved.Add(profile);
                continue;
            }

            if (profile.IdentityProvider.Name.Equals(configuredProfile.IdentityProviderName,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                modifiedProfiles.Add(new Profile(configuredProfile, profile.IdentityProvider,
                    configuringCollectiveIdentifier.CaFingerprint));
                continue;
            }

            newProfiles.Add(configuredProfile);
        }

        foreach (var newProfile in newProfiles)
        {
            Log.Info("Initializing new " + newProfile.ToLogString() + ".");
            // Each new profile contacts the controller. An exception here leaves this method,
            // which skips the removals, updates, Preload and cleanup that follow.
            InitializeAndStoreProfile(newProfile, configuringCollectiveIdentifier.CaFingerprint);
        }

        foreach (var profile in profilesToBeRemoved)
        {
            Log.Info("Adding " + profile.ToLogString() + " to remove queue.");
            // Removals are queued rather than done inline. Process's loop dequeues them in the
            // same pass, after this task finishes.
            RemoveProfileAsync(profile);
        }

        foreach (var modifiedProfile in modifiedProfiles)
        {
            Log.Info("Updating " + modifiedProfile.ToLogString() + ".");
            _currentSetup.StoreProfile(modifiedProfile);
        }

        // Preload reloads the stored profiles, and the configurations returned by the last call
        // are discarded, which clears the stored ones once applied.
        _currentSetup.Preload();
        _currentSetup.GetAndDeleteProfileConfigurations();
    }

    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollectiveIdentifier)
    {
        // No next CA fingerprint is passed, and the new certificate fingerprint is ignored, so the
        // configured CA fingerprint is kept on the profile.
        string nextCaFingerprint = null;
        using var controller = _controllerLoginApiFactory();
        controller.InitializeController(profile.ControllerUrl, profile.CaFingerprint,
            profile.IdentityProviderName, nextCaFingerprint, out var identityProvider, out var newCertificate, out _);
        _currentSetup.StoreProfile(new Profile(profile, identityProvider, configuringCollectiveIdentifier), newCertificate);
    }

    public void SetProfileAsync(string profileId)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            // The comparison runs inside the task, so it sees the selection left by earlier queued
            // tasks rather than the one at call time.
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
                return;
            }

            _currentSetup.SetProfile(profileId);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    public void RefreshSelectedProfile()
    {
        // Skip this refresh if we dont have a selected CA and identity provider.
        if (_currentSetup.SelectedProfile?.ExtractedId == null ||
            _currentSetup.SelectedProfile.Grouping == null)
        {
            return;
        }

        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            // The selection can change before the queue runs, so it is checked again. A null
            // selection makes the task fail with the exception stored in the task.
            if (_currentSetup.SelectedProfile == null)
            {
                throw new NoNullAllowedException("SelectedProfile is null");
            }

            // SetProfile is called with the already-selected id to force the profile to reload.
            _currentSetup.SetProfile(_currentSetup.SelectedProfile.ExtractedId);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    public bool ShouldTryReconnectOnTokenRenewal()
    {
        // Uses the latest UnavailableAt across the current profile's sessions. Example: if the
        // latest was 6 minutes ago the result is true, and if it was 3 minutes ago the result is
        // false.
        var maxUnavailableAt = _currentSetup.GetSessionsForCurrentProfile().Max(s => s.UnavailableAt);
        return (DateTimeOffset.Now - maxUnavailableAt).TotalMinutes > 5;
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    public void RemoveProfileAsync(Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() => { _currentSetup.RemoveProfile(profile); });
        _taskProcessingQueue.Enqueue(task);
    }

    public bool Process(Time currentTime)
    {
        if (!_taskProcessingQueue.IsEmpty)
        {
            while (_taskProcessingQueue.TryDequeue(out var processingTask))
            {
                // RunSynchronously stores a task's exception in the task instead of throwing it
                // here. A failing step therefore does not stop the loop, and callers holding the
                // task observe the failure.
                // A task started elsewhere (the web reload) runs by itself and is not run again.
                if (processingTask.Status == TaskStatus.Created)
                {
                    processingTask.RunSynchronously();
                }
                OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            // Headless retry happens only while the queue is empty. An early false return here
            // also leaves Loading unchanged.
            if (!_headlessRetryTimer.HasTimedOut(currentTime))
            {
                return false;
            }
            
            RetrieveSetupAsync();
        }
        
        // Loading is cleared only after everything queued, including tasks queued during this
        // pass, has run, followed by one more update notification.
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }

        // True only when no work remains and the setup reports itself as created.
        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    public void ReloadProfilesForWebAsync()
    {
        // A reload is ignored while the setup is still loading.
        if (_currentSetup.Loading)
        {
            return;
        }
        OnSetupWillBeUpdated?.Invoke();
        // Task.Run starts the reload right away on the thread pool. It is queued only so Process
        // raises OnSetupUpdated for it, and RetrieveSetupAsync then queues a fresh retrieval from
        // that thread.
        var task = Task.Run(async () =>
        {
            Log.Info("Reloading profiles.");
            await _currentSetup.ReloadProfilesForWebAsync().ConfigureAwait(false);
            RetrieveSetupAsync();
        });
        _taskProcessingQueue.Enqueue(task);
    }
}
