using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles, their sessions and the current session, with the queues through which the setup
/// asks the session collection logic to add, remove and select sessions on its next tick.
/// </summary>
public class SessionCollection
{
    private readonly ConcurrentQueue<ISessionLogic> _sessionRemovals = new();
    private readonly ConcurrentQueue<Profile> _sessionAdditions = new();
    private readonly ConcurrentQueue<Profile> _sessionSelections = new();
    private ISessionLogic? _currentSessionLogic;

    /// <summary>
    /// Raised with the new session before the current session changes.
    /// </summary>
    public event Action<ISessionLogic?>? OnSessionChanging;

    /// <summary>
    /// Raised when a profile selection is queued.
    /// </summary>
    public event Action? OnStartProfileSwitch;

    public List<ISessionLogic> SessionLogics { get; } = [];

    /// <summary>
    /// The profiles that have a session.
    /// </summary>
    public IEnumerable<Profile> Profiles => SessionLogics.Select(sessionLogic => sessionLogic.Profile).ToList();

    /// <summary>
    /// The profile of the current session.
    /// </summary>
    public Profile? SelectedProfile => CurrentSessionLogic?.Profile;

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (ReferenceEquals(value, _currentSessionLogic))
            {
                return;
            }

            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public void QueueSessionAddition(Profile profile) => _sessionAdditions.Enqueue(profile);

    /// <summary>
    /// Queues the removal of the profile's session; a profile without a session queues nothing.
    /// </summary>
    public void QueueSessionRemoval(Profile profile)
    {
        if (TryGetSessionLogic(profile, out var sessionLogic))
        {
            _sessionRemovals.Enqueue(sessionLogic);
        }
    }

    /// <summary>
    /// A null profile queues nothing.
    /// </summary>
    public void QueueSessionSelection(Profile? profile)
    {
        if (profile == null)
        {
            return;
        }

        _sessionSelections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    public bool HasQueuedSessionSelections() => !_sessionSelections.IsEmpty;

    public bool TryDequeueSessionRemoval(out ISessionLogic? sessionLogic) => _sessionRemovals.TryDequeue(out sessionLogic);

    public bool TryDequeueSessionAddition(out Profile? profile) => _sessionAdditions.TryDequeue(out profile);

    public bool TryDequeueSessionSelection(out Profile? profile) => _sessionSelections.TryDequeue(out profile);

    /// <summary>
    /// The sessions of the profile's group, or of the profile alone when it has no group. False
    /// when there is none.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = SessionLogics.Where(sessionLogic => IsSameGroup(sessionLogic.Profile, profile)).ToList();
        return sessionLogics.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.Find(session => session.Profile.ExtractedId == profile.ExtractedId)!;
        return sessionLogic != null;
    }

    /// <summary>
    /// The profile with the highest group weight, profiles without a group first and the fallback
    /// (weight 0) last, leaving out the excluded one; null when none is left.
    /// </summary>
    public Profile? GetFirstPrioritizedProfile(Profile? exclude = null)
    {
        return Profiles
            .Where(profile => exclude == null || profile.ExtractedId != exclude.ExtractedId)
            .OrderByDescending(profile => profile.Grouping?.Weight ?? int.MaxValue)
            .FirstOrDefault();
    }

    public async Task ClearSessionsAsync()
    {
        CurrentSessionLogic = null;
        var sessionLogics = SessionLogics.ToList();
        SessionLogics.Clear();
        foreach (var sessionLogic in sessionLogics)
        {
            await sessionLogic.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static bool IsSameGroup(Profile first, Profile second)
    {
        if (first.Grouping == null || second.Grouping == null)
        {
            return first.ExtractedId == second.ExtractedId;
        }

        return first.Grouping.Name == second.Grouping.Name;
    }
}
