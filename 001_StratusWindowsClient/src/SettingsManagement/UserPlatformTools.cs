/*
 * Decides whether this desktop process should be active, from a registry flag read once at
 * construction and the Windows session the process runs in. Pause requests and cookie clearing are
 * ignored.
 */
using Shared.Client;
using Shared.Client.App.Interfaces;

using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;

namespace Stratus.WindowsClient.SettingsManagement;

public class UserPlatformTools : IPlatformTools
{
    private readonly bool _isNormalDesktopApp;
    private readonly int _processSessionId;
    private bool _current = true;

    public UserPlatformTools()
    {
        _isNormalDesktopApp = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationNormalDesktop, RegistryView.Default) != 0;
        _processSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        Log.Info($"Is normal desktop app: {_isNormalDesktopApp}, Process Session ID: {_processSessionId}");
    }

    public bool ShouldIBeRunning
    {
        get
        {
            var activeConsoleId = Session.GetActiveConsoleSessionId();
            // True when the flag is off, when this process runs in the active console session, or
            // when that console session is not active. For example, with the flag on, the process
            // in session 2 and an active console session 1, the result is false.
            var should = !_isNormalDesktopApp || activeConsoleId == _processSessionId || !Session.IsSessionActive(activeConsoleId);
            // Logs only when the answer changes, starting from true, so repeated checks don't fill
            // the log.
            if (should != _current)
            {
                _current = should;
                Log.Info("Active Session: " + _current);
            }
            return should;
        }
    }

    public bool Pause
    {
        set
        {
        }
    }

    public void ClearCookies()
    {
        //not needed
    }
}
