using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Stratus.WindowsClient.Plap.Login.Interfaces;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.WindowsUtils;

#pragma warning disable CA1031 //Do not catch general exception types - needs to catch all login failures
namespace Stratus.WindowsClient.Plap.Login
{
    /// <summary>
    /// Handle user login contexts as session changes occur.
    /// </summary>
    public class UserLoginContextHandler : IPlapSessionConsumer
    {
        public UserLoginContextHandler(
            Shared.Client.Logic.Components.Ui.StatusProvider statusProvider,
            IUserLoginContextFactory userLoginContextFactory,
            Stratus.WindowsClient.SettingsManagement.ServiceSettingsManager settingsManager)
        {
            _statusProvider = statusProvider;
            _userLoginContextFactory = userLoginContextFactory;
            _settingsManager = settingsManager;
        }

        /// <summary>
        /// Active user that can run custom plap client.
        /// </summary>
        public string PlapUser { get; private set; }

        /// <summary>
        /// Is an evsatix login in progress.
        /// </summary>
        public bool UserPlapSessionIsActive { get; private set; }

        /// <summary>
        /// Called when a new user session is created; starts a login context for the expected PLAP user.
        /// </summary>
        public async Task NewSessionUserAsync(WindowsUser user)
        {
            // Only the session of the user last reported by PLAP gets a login context; any other
            // session change is ignored.
            var session = user.CreateUserString();
            Shared.Debug.Log.Debug($"New session as user '{session}', with expected user as '{PlapUser}'.");
            if (PlapUser != session)
            {
                return;
            }

            Shared.Debug.Log.Info("Creating new login context for user '" + user.Name + ".'");
            // The settings stop reporting service mode while a per-user process runs, so device
            // claims are then collected by impersonating that user.
            _settingsManager.OverrideIsService(false);
            // A context already running for this user, as after a reconnect, is replaced and
            // released. The new one is kept in a local, as a logout may clear the field meanwhile.
            _userLoginContext?.Dispose();
            var userLoginContext = _userLoginContext = _userLoginContextFactory.Create(user);
            if (await userLoginContext.RunAsync().ConfigureAwait(false))
            {
                Shared.Debug.Log.Info("User process successfully started.");
                // A logout while the process started has removed the context; the session stays inactive.
                UserPlapSessionIsActive = _userLoginContext == userLoginContext;
                return;
            }

            // On failure the context is disposed but the field still holds it; a later removal
            // disposes it again through RemoveLoginContext. No per-user process runs, so the
            // settings report service mode again.
            Shared.Debug.Log.Error("User process could not be started.");
            userLoginContext.Dispose();
            UserPlapSessionIsActive = false;
            _settingsManager.OverrideIsService(true);
        }

        /// <summary>
        /// Called when a Windows session ends; only the current PLAP user's logout tears down the
        /// context.
        /// </summary>
        public void RemovedSessionUser(WindowsUser user)
        {
            var session = user.CreateUserString();
            Shared.Debug.Log.Debug($"Session removal detected for '{session}', with expected user '{PlapUser}'");
            if (PlapUser != session)
            {
                return;
            }

            Shared.Debug.Log.Info("The currently logged in PLAP user has logged out");
            UserPlapSessionIsActive = false;
            RemoveLoginContext();
        }

        /// <summary>
        /// Get logged in user from Cloud Extension.
        /// </summary>
        public void LoggedInPlapUser(string username, string domain)
        {
            var newPlapUser = WindowsUser.CreateUserString(username, domain);
            Shared.Debug.Log.Info("User has logged in to EvsaTix from PLAP as '" + newPlapUser + "'");

            // A second PLAP login drops the previous user's context first, and RemoveLoginContext
            // clears PlapUser, so the new user is assigned only after it.
            if (_userLoginContext != null)
            {
                Shared.Debug.Log.Info("New login on PLAP, remove current context");
                RemoveLoginContext();
            }

            // The context itself is created later, in NewSessionUserAsync, once the matching
            // Windows session appears.
            this.PlapUser = newPlapUser;
        }

        public void LoggedOutPlapUser()
        {
            Shared.Debug.Log.Info("User has requested logout from EvsaTix using PLAP");
            RemoveLoginContext();
        }

        /// <summary>
        /// Remove current login context and dispose it.
        /// </summary>
        private void RemoveLoginContext()
        {
            // Order matters: the context is released and PlapUser cleared before the status
            // logout, and service mode is restored last so later work runs as the service again.
            _userLoginContext?.Dispose();
            _userLoginContext = null;
            PlapUser = null;

            _statusProvider.Logout(true);
            _settingsManager.OverrideIsService(true);
        }

        private StatusProvider _statusProvider;
        private readonly IUserLoginContextFactory _userLoginContextFactory;
        private UserLoginContext _userLoginContext;
        private readonly ServiceSettingsManager _settingsManager;
    }
}
#pragma warning restore CA1031
