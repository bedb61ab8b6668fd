/*
 * Closes or kills other processes by name and waits for them to exit. Names are matched against
 * the process name without regard to case, and the current process is always left out. The last
 * method chains these: it kills one service process, waits up to 3 s for a second process, and
 * kills that one only if the wait fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Stratus.WindowsClient.WindowsUtils;

public static class ProcessUtils
{
    static IEnumerable<Process> FindProcesses(string name)
    {
        int selfId = Environment.ProcessId;
        // Lazy: each enumeration takes a fresh process snapshot, so the Any check and the loop
        // that follows may see different sets.
        return Process.GetProcesses().Where(p => p.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Id != selfId);
    }

    public static void CloseProcess(string name, bool kill = false)
    {
        if (!FindProcesses(name).Any())
        {
            Shared.Debug.Log.Debug($"'{name}' already closed");
            return;
        }

        foreach (Process p in FindProcesses(name))
        {
            try
            {
                // CloseMainWindow only asks a process with a main window to close; kill terminates
                // it.
                if (kill)
                    p.Kill();
                else
                    p.CloseMainWindow();
            }
            catch (Exception ex)
            {
                Shared.Debug.Log.Warn($"Could not close '{name}' - reason '{ex.Message}'");
            }
        }
    }

    public static bool WaitForProcToExit(string name, int timeout = 3000)
    {
        if (!FindProcesses(name).Any())
        {
            Shared.Debug.Log.Debug($"'{name}' already closed");
            return true;
        }

        bool success = true;

        foreach (Process p in FindProcesses(name))
        {
            try
            {
                if (p.HasExited)
                {
                    Shared.Debug.Log.Debug($"Process '{name}' has exited.");
                    continue;
                }
                // The timeout applies per process, so with two matches the call can take up to
                // 6000 ms by default.
                if (!p.WaitForExit(timeout))
                    success = false;
            }
            catch (Exception ex)
            {
                Shared.Debug.Log.Warn($"Failed to wait for process '{name}' to exit - reason '{ex.Message}'");
                success = false;
            }
        }
        return success;
    }

    public static void CloseEvsatix()
    {
        CloseProcess("Evsatix SDP Service", kill: true);
        if (WaitForProcToExit("Evsatix SDP", timeout: 3000))
            return;
        Shared.Debug.Log.Debug("Evsatix SDP still running, kill process");
        CloseProcess("Evsatix SDP", kill: true);
    }
}
