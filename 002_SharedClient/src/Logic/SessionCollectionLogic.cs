/*
 * Drives the per-profile sessions held in a shared SessionCollection and decides which one is
 * current. Each ProcessAsync pass drains queued removals, additions and profile selections in that
 * order. If nothing is current it selects the highest prioritized profile, then runs the idle
 * logic over all sessions and processes the current one. A switch suspends the logged-in previous
 * session, finds or creates the target profile's session group and lets the group choose one
 * session; AbortProfileSelection can cancel that choice. Failover is tracked by two flags:
 * MarkFailoverPending before a switch, then FailoverJustCompleted reports a switch that changed
 * profile.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.Logic;

public class SessionCollectionLogic : IAsyncDisposable
    {
        public event Action? OnSendCurrentState;
        public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;
        public event Action<string>? OnProfileSelected;
        private SessionLogicFactory _sessionLogicFactory;
        private SessionCollection _sessionCollection;
        private IClientIdleLogic _idleLogic;
        /// <summary>
        /// Exists only while a switch is choosing a session. It is created at the start of
        /// ProcessSwitchSessionAsync and disposed and set to null in its finally block.
        /// </summary>
        private CancellationTokenSource _profileSelectionCts;
        /// <summary>
        /// Set by MarkFailoverPending and cleared at the end of every switch, whether or not the
        /// profile changed.
        /// </summary>
        private bool _failoverPending;
        /// <summary>
        /// Set when a pending failover ends on a different profile, and stays true until
        /// ClearFailoverJustCompleted.
        /// </summary>
        private bool _failoverJustCompleted;

        private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;

        private ISessionLogic? CurrentSessionLogic
        {
            get => _sessionCollection.CurrentSessionLogic;
            set => _sessionCollection.CurrentSessionLogic = value;
        }

        public SessionCollectionLogic(
            SessionLogicFactory sessionLogicFactory,
            SessionCollection sessionCollection,
            IClientIdleLogic idleLogic)
        {
            _sessionLogicFactory = sessionLogicFactory;
            _sessionCollection = sessionCollection;
            _idleLogic = idleLogic;
        }

        public void MarkFailoverPending() => _failoverPending = true;
        public bool FailoverJustCompleted => _failoverJustCompleted;
        public void ClearFailoverJustCompleted() => _failoverJustCompleted = false;

        public void AbortProfileSelection() => _profileSelectionCts?.Cancel();
        /// <summary>
        /// True while a selection token exists and has not been cancelled, or while more selections
        /// are queued. After the cancellation and before the finally block, this reads false unless
        /// selections are queued.
        /// </summary>
        public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || _sessionCollection.HasQueuedSessionSelections();

        /// <summary>
        /// A profile whose grouping weight is 0 counts as the fallback. A missing session, profile
        /// or grouping gives false, because the lifted comparison of null with 0 is false.
        /// </summary>
        public bool IsFallbackSession() => CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;

        /// <summary>
        /// Expects a current session with a profile. Returns the earliest UnavailableAt among the
        /// sessions in that profile's group, or DateTimeOffset.MinValue when the collection has no
        /// group for it.
        /// </summary>
        public DateTimeOffset GetFirstUnavailableAtInGroup()
        {
            var profile = CurrentSessionLogic.Profile;
            if (_sessionCollection.TryGetSessionLogics(profile, out var sessionLogics))
            {
                return sessionLogics.Min(s => s.UnavailableAt);
            }
            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Returns false when no profile can be made current, and in that case nothing is
        /// processed. Removals run first so that a selection queued by RemoveSessionAsync is
        /// handled later in this same pass.
        /// </summary>
        public async Task<bool> ProcessAsync(Time currentTime)
        {
            while (_sessionCollection.TryDequeueSessionRemoval(out var removeSessionLogic))
            {
                await RemoveSessionAsync(removeSessionLogic!).ConfigureAwait(false);
            }

            while (_sessionCollection.TryDequeueSessionAddition(out var addProfile))
            {
                await CreateSessionLogicAsync(addProfile!);
            }

            while (_sessionCollection.TryDequeueSessionSelection(out var switchProfile))
            {
                await ProcessSwitchSessionAsync(currentTime, switchProfile!);
            }

            // Covers the first pass and a removal that left no queued selection. A null result
            // from GetFirstPrioritizedProfile leaves the client without a session.
            if (CurrentSessionLogic == null)
            {
                var profile = _sessionCollection.GetFirstPrioritizedProfile();
                if (profile != null)
                {
                    Log.Info($"No current session logic, selecting the highest prioritized profile.");
                    await ProcessSwitchSessionAsync(currentTime, profile);
                }
            }

            if (CurrentSessionLogic == null)
            {
                return false;
            }

            // The idle logic sees all sessions, but only the current session is processed.
            await _idleLogic.ProcessAsync(currentTime, SessionLogics);
            await CurrentSessionLogic.ProcessAsync(currentTime);
            return true;
        }

        /// <summary>
        /// The state event is raised with the new token in place, so listeners can already see
        /// ProfileSelectionOngoing as true.
        /// </summary>
        private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
        {
            Log.Info($"Switching to {profile.ToLogString()}");
            _profileSelectionCts = new CancellationTokenSource();
            OnSendCurrentState?.Invoke();

            var lastSessionLogic = CurrentSessionLogic;

            // Processing once after suspending lets the previous session act on the suspension
            // before the switch continues.
            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
            {
                Log.Info($"Suspending the previous {CurrentSessionLogic.Profile!.ToLogString()}");
                await CurrentSessionLogic.SuspendAsync(false);
                await CurrentSessionLogic.ProcessAsync(currentTime);
            }

            var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);
            try
            {
                // The group picks one of its sessions. The token lets AbortProfileSelection cancel
                // a choice that is still waiting.
                CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(
                    currentTime.ToDateTimeOffset(),_profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Info($"Profile selection was aborted by user. Keeping the previous profile.");
                // On cancellation the previous session stays current. Only when none existed is a
                // session drawn by weight from the target group, so the client never ends a
                // cancelled switch without a session when the group has one.
                if (CurrentSessionLogic == null)
                {
                    Log.Info($"No previous profile. Selecting profile in group.");
                    CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
                }
                CurrentSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
            }
            finally
            {
                _profileSelectionCts.Dispose();
                _profileSelectionCts = null;

                // Listeners are told the selected profile even when it equals the previous one.
                if (CurrentSessionLogic?.Profile?.ExtractedId != null)
                {
                    OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
                }

                // Profiles are compared by ExtractedId, so two null ids count as unchanged.
                // Example: previous id "a" and new id "b" gives true, which then clears the login
                // error unless it is a license-expired message.
                var profileChanged = CurrentSessionLogic?.Profile?.ExtractedId != lastSessionLogic?.Profile?.ExtractedId;
                if (profileChanged)
                {
                    if (CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
                    {
                        CurrentSessionLogic?.ClearLoginErrorMessage();
                    }                    
                }
                // All three conditions are needed. A pending failover that lands on the same
                // profile, or ends with no session, does not count as completed and is simply
                // cleared below. The previous session's login action processing is reset so it
                // does not carry on after being left.
                if (_failoverPending && profileChanged && CurrentSessionLogic != null)
                {
                    _failoverJustCompleted = true;
                    lastSessionLogic?.ActionCenter?.ResetLoginActionProcessing();
                }
                _failoverPending = false;

                CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
                OnFinishProfileSwitch?.Invoke();
                OnSendCurrentState?.Invoke();
            }

            // A session suspended earlier, including the previous one kept after cancellation, is
            // resumed once the switch settles.
            if (CurrentSessionLogic?.IsSuspended == true)
            {
                Log.Info($"Resuming {CurrentSessionLogic.Profile!.ToLogString()}.");
                CurrentSessionLogic.Resume();
            }

            Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
        }

        /// <summary>
        /// When the collection has no group for the profile, a one-element list with a newly
        /// created session is used.
        /// </summary>
        private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
        {
            if (!_sessionCollection.TryGetSessionLogics(profile, out var sessionLogics))
            {
                sessionLogics = new List<ISessionLogic>(1) {await CreateSessionLogicAsync(profile)};
            }

            return sessionLogics;
        }

        private void AddSessionLogic(ISessionLogic sessionLogic)
        {
            // Skips a session whose profile already has one, so each profile gets at most one
            // entry added through this path.
            if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out var _))
            {
                return;
            }

            SessionLogics.Add(sessionLogic);
        }

        /// <summary>
        /// Returns the existing session instead of creating a duplicate, so a queued addition for
        /// an existing profile is harmless.
        /// </summary>
        private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
        {
            if (_sessionCollection.TryGetSessionLogic(profile, out var sessionLogic))
            {
                Log.Warn($"Session for {profile.ToLogString()} already exists ");
                return sessionLogic;
            }

            Log.Info($"Creating session for {profile.ToLogString()}.");
            var newSessionLogic = await _sessionLogicFactory.CreateAsync(profile);
            AddSessionLogic(newSessionLogic);
            return newSessionLogic;
        }

        private async Task RemoveSessionAsync(ISessionLogic session)
        {
            Log.Info($"Removing session {session.Profile.ToLogString()}.");

            // A session not in the list is left undisposed and no state event is raised.
            if (!SessionLogics.Remove(session))
            {
                Log.Info($"Could not find the session.");
                return;
            }

            // Removing the current session clears it and queues a selection from
            // GetFirstPrioritizedProfile, given the removed profile. ProcessAsync handles that
            // selection in the same pass, because selections are drained after removals.
            if (session == CurrentSessionLogic)
            {
                CurrentSessionLogic = null;
                _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
            }

            // Disposal happens after the session is detached, so the collection never holds a
            // disposed session.
            await session.DisposeAsync().ConfigureAwait(false);

            OnSendCurrentState?.Invoke();
        }

        public async Task SuspendAsync()
        {
            if (CurrentSessionLogic != null)
            {
                await CurrentSessionLogic.SuspendAsync(false);
            }
        }

        public void Resume()
        {
            CurrentSessionLogic?.Resume();
        }


        /// <summary>
        /// Logs out only the sessions of the current group that are logged in.
        /// OnFinishProfileSwitch is raised on every path, including when there is nothing to log
        /// out.
        /// </summary>
        public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
        {
            if (CurrentSessionLogic?.Profile == null)
            {
                Log.Warn($"No session logics found for the current profile.");
                OnFinishProfileSwitch?.Invoke();
                return;
            }

            if (!_sessionCollection.TryGetSessionLogics(CurrentSessionLogic.Profile, out var sessionLogics))
            {
                Log.Warn($"No session logics found for the current profile.");
                OnFinishProfileSwitch?.Invoke();
                return;
            }

            foreach (var sessionLogic in sessionLogics)
            {
                if (sessionLogic.ConnectionStatus.IsLoggedIn())
                {
                    sessionLogic.Logout(removeCredentials, errorMessage);
                }
            }

            OnFinishProfileSwitch?.Invoke();
        }

        public void PortalBannerShown()
        {
            CurrentSessionLogic?.PortalBannerShown();
        }

        /// <summary>
        /// Requires a current session; the configuration change is handed to it to apply.
        /// </summary>
        public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
        {
            await CurrentSessionLogic!.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
        }

        /// <summary>
        /// Requires a current session; only its pending ProfileConfigurationUpdateAction actions
        /// are aborted.
        /// </summary>
        public async Task RemoveProfileConfigurationUserActionAsync()
        {
            await CurrentSessionLogic!
                .AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Disposal is delegated to the collection, which clears all of its sessions.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
        }
    }
