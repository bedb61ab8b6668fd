/*
 * Keeps a per-session user record in step with Windows logon and logoff notifications and passes
 * each change on to the login context handler. OnSessionChange takes a lock and then handles the
 * change: a logon runs SessionLogonAsync on a thread-pool task and blocks until it finishes, and a
 * logoff calls SessionLogoff. The base handler runs afterwards for every change, outside the lock.
 */
using System.ServiceProcess;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.WindowsUtils;
namespace Stratus.WindowsClient.Plap;

public class PlapWindowsService : WindowsService
{
    /*
     * It checks if a user is logging in to Windows through SessionLogonAsync (session change reason should be 5)
     * If it is the case, this user is added to the list of active sessions.
     * In case of logging off (sessionChange.Reason = 6), the user is removed from active sessions.
     */
    private UserLoginContextHandler _userLoginContextHandler;
    /// <summary>
    /// Serializes session change handling so a logon and a logoff cannot interleave. The lock is
    /// held through the handler's asynchronous work because the logon call blocks on it.
    /// </summary>
    private readonly object _sessionChangeLock;
    
    public PlapWindowsService(ISystemService systemService, UserLoginContextHandler userLoginContextHandler) : base(systemService, "Evsatix SDP Client Service")
    {
        _userLoginContextHandler = userLoginContextHandler;
        _sessionChangeLock = new object();
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        Log.Debug($"On Session change {changeDescription.SessionId}");
        lock (_sessionChangeLock)
        {
            // Blocking with GetResult inside the lock keeps logons strictly ordered. Reasons other
            // than logon and logoff reach only the base call.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon) //5
                Task.Run(async () => await SessionLogonAsync(changeDescription.SessionId))
                    .GetAwaiter()
                    .GetResult();
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff) //6
                SessionLogoff(changeDescription.SessionId);
        }

        base.OnSessionChange(changeDescription);
    }

    private async Task SessionLogonAsync(int sessionId)
    {
        // A repeated logon notification for a session that is already known is ignored, so the
        // handler is not told twice.
        var user = Session.Get(sessionId);
        if (user != null)
        {
            Log.Debug($"User with sessionId '{sessionId}' already exists as '{user.Name}'");
            return;
        }

        // A null from Add means no user could be added for the session, and the handler is then
        // not called.
        user = Session.Add(sessionId);
        if (user is not null)
        {
            Log.Info($"New user '{user.Name}' found with sessionId '{sessionId}'");
            await _userLoginContextHandler.NewSessionUserAsync(user).ConfigureAwait(false);
        }
        else
        {
            Log.Warn($"Failed to add '{sessionId}'");
        }
    }

    private void SessionLogoff(int sessionId)
    {
        // The user is read before removal so it can still be reported; Remove runs even when no
        // user was found.
        var user = Session.Get(sessionId);
        Session.Remove(sessionId);
        if (user is null)
        {
            Log.Warn($"User with sessionId '{sessionId}' doesn't exist but was removed");
            return;
        }

        Log.Info($"Removing user '{user.Name}' with sessionId '{sessionId}'");
        _userLoginContextHandler.RemovedSessionUser(user);
    }
}
