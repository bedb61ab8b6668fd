using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles of the client: kept in secure storage, held here in memory, and handed to the
/// session collection as they are added, removed and selected. Only SetupLogic's queue changes
/// them, so one thread at a time.
/// </summary>
public class Setup
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly SessionCollection _sessionCollection;
    private List<Profile> _profiles = new();

    public Setup(ISecureStorage secureStorage, ISettingsManager settingsManager, SessionCollection sessionCollection)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _sessionCollection = sessionCollection;
    }

    /// <summary>
    /// True until SetupLogic has run all its queued work once.
    /// </summary>
    public bool Loading { get; set; } = true;

    /// <summary>
    /// True once a profile is selected.
    /// </summary>
    public bool Created => SelectedProfile != null;

    /// <summary>
    /// What went wrong in the last setup, for the user; null when nothing did.
    /// </summary>
    public string ErrorMessage { get; set; }

    public IEnumerable<Profile> Profiles => _profiles;

    public Profile SelectedProfile { get; private set; }

    /// <summary>
    /// Reads the profiles from storage. Profiles that are new are added to the session collection,
    /// profiles that are gone are taken out of it.
    /// </summary>
    public void Preload()
    {
        var loadedProfiles = new List<Profile>();
        foreach (var id in _secureStorage.FetchProfileIds())
        {
            var profile = LoadProfile(id);
            if (profile != null)
            {
                loadedProfiles.Add(profile);
            }
        }

        foreach (var removedProfile in _profiles.Where(p => loadedProfiles.All(l => l.ExtractedId != p.ExtractedId)).ToList())
        {
            Log.Debug($"Profile '{removedProfile.ExtractedId}' is gone from storage.");
            _sessionCollection.QueueSessionRemoval(removedProfile);
            if (SelectedProfile?.ExtractedId == removedProfile.ExtractedId)
            {
                SelectedProfile = null;
            }
        }

        foreach (var loadedProfile in loadedProfiles)
        {
            if (_profiles.All(p => p.ExtractedId != loadedProfile.ExtractedId))
            {
                _sessionCollection.QueueSessionAddition(loadedProfile);
            }
        }

        _profiles = loadedProfiles;
        if (SelectedProfile != null)
        {
            SelectedProfile = _profiles.Find(p => p.ExtractedId == SelectedProfile.ExtractedId);
        }
    }

    /// <summary>
    /// Selects the profile with the id; an unknown id leaves the selection as it is.
    /// </summary>
    public void SetProfile(string id)
    {
        var profile = _profiles.Find(p => p.ExtractedId == id);
        if (profile == null)
        {
            Log.Warn($"Profile '{id}' not found.");
            return;
        }

        SetProfile(profile);
    }

    public void SetProfile(Profile profile)
    {
        Log.Info("Selecting " + profile.ToLogString() + ".");
        SelectedProfile = _profiles.Find(p => p.ExtractedId == profile.ExtractedId) ?? profile;
        _sessionCollection.QueueSessionSelection(SelectedProfile);
    }

    /// <summary>
    /// Makes sure the session collection has a session for a profile stored after the last
    /// Preload.
    /// </summary>
    public void SynchronizeProfile(Profile profile)
    {
        if (!_sessionCollection.TryGetSessionLogic(profile, out _))
        {
            _sessionCollection.QueueSessionAddition(profile);
        }
    }

    public void AcceptUserApproval()
    {
        _settingsManager.HasUserApproval = true;
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _profiles.FirstOrDefault(p => p.ControllerUrl?.Url == controllerUrl &&
                                              string.Equals(p.IdentityProvider?.Name, identityProviderName, StringComparison.InvariantCultureIgnoreCase));
    }

    public IList<Profile> FetchAllProfiles()
    {
        return _profiles.ToList();
    }

    /// <summary>
    /// Stores the profile together with the CA certificate of its controller.
    /// </summary>
    public void StoreProfile(Profile profile, string caCertificate)
    {
        if (!string.IsNullOrEmpty(caCertificate))
        {
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, caCertificate);
        }

        StoreProfile(profile);
    }

    /// <summary>
    /// Stores the profile, replacing a stored one with the same id.
    /// </summary>
    public void StoreProfile(Profile profile)
    {
        _secureStorage.StoreProfile(profile.ExtractedId, JsonSerializer.Serialize(profile));
        var index = _profiles.FindIndex(p => p.ExtractedId == profile.ExtractedId);
        if (index < 0)
        {
            _profiles.Add(profile);
        }
        else
        {
            _profiles[index] = profile;
        }

        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            SelectedProfile = profile;
        }
    }

    /// <summary>
    /// Removes the profile and its session; its stored credentials stay (the pre-logon service
    /// clears its profiles with the credentials of the next login stored).
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        Log.Info("Removing " + profile.ToLogString() + ".");
        _secureStorage.RemoveProfile(profile.ExtractedId);
        _profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
        _sessionCollection.QueueSessionRemoval(profile);
        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            SelectedProfile = null;
        }
    }

    /// <summary>
    /// Reads and deletes the administrator configurations stored for later; all are deleted
    /// when this returns, whether or not the caller goes through them.
    /// </summary>
    public IEnumerable<(ConfiguringCollectiveIdentifier, List<ProfileConfigurationContract>)> GetAndDeleteProfileConfigurations()
    {
        var configurations = new List<(ConfiguringCollectiveIdentifier, List<ProfileConfigurationContract>)>();
        // A service's storage keeps none and answers null.
        foreach (var (identifier, data) in _secureStorage.GetAndDeleteProfileConfigurations()?.ToList() ?? [])
        {
            try
            {
                var contracts = JsonSerializer.Deserialize<List<ProfileConfigurationContract>>(data) ?? new List<ProfileConfigurationContract>();
                configurations.Add((new ConfiguringCollectiveIdentifier { CaFingerprint = identifier }, contracts));
            }
            catch (JsonException e)
            {
                Log.Error($"Stored profile configuration of '{identifier}' cannot be read: {e.Message}");
            }
        }

        return configurations;
    }

    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileConfigurationContract> profiles)
    {
        _secureStorage.StoreProfileConfiguration(configuringCollectiveIdentifier.CaFingerprint, JsonSerializer.Serialize(profiles));
    }

    public void DeleteProfileConfigurations()
    {
        _ = _secureStorage.GetAndDeleteProfileConfigurations()?.ToList();
    }

    /// <summary>
    /// The collective gave up control: its profiles become the user's own.
    /// </summary>
    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
    {
        foreach (var profile in _profiles.Where(p => p.ConfiguringCollective == caFingerprint).ToList())
        {
            profile.ConfiguringCollective = null;
            StoreProfile(profile);
        }
    }

    /// <summary>
    /// The controller moved to its next CA: profiles of the previous CA take the next one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string previousCaFingerprint, string nextCaFingerprint)
    {
        foreach (var profile in _profiles.Where(p => p.CaFingerprint == previousCaFingerprint).ToList())
        {
            profile.CaFingerprint = nextCaFingerprint;
            if (profile.ConfiguringCollective == previousCaFingerprint)
            {
                profile.ConfiguringCollective = nextCaFingerprint;
            }

            StoreProfile(profile);
        }
    }

    /// <summary>
    /// The sessions of the selected profile's group, none when nothing is selected.
    /// </summary>
    public List<ISessionLogic> GetSessionsForCurrentProfile()
    {
        if (SelectedProfile != null && _sessionCollection.TryGetSessionLogics(SelectedProfile, out var sessionLogics))
        {
            return sessionLogics;
        }

        return new List<ISessionLogic>();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        foreach (var sessionLogic in GetSessionsForCurrentProfile())
        {
            sessionLogic.UnavailableAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// The web interface replaced the stored data: the profiles are read again.
    /// </summary>
    public Task ReloadProfilesForWebAsync()
    {
        Preload();
        return Task.CompletedTask;
    }

    private Profile LoadProfile(string id)
    {
        var data = _secureStorage.LoadProfile(id);
        if (string.IsNullOrEmpty(data))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Profile>(data);
        }
        catch (JsonException e)
        {
            Log.Error($"Stored profile '{id}' cannot be read: {e.Message}");
            return null;
        }
    }
}
