using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Waits until the Windows shell has created its taskbar (tray)
///     window, which tells that the user's desktop is ready.
/// </summary>
public static class WaitForShell
{
    private const string TrayWindowClass = "Shell_TrayWnd";
    private const int PollIntervalMs = 500;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowW(string? className, string? windowName);

    /// <summary>
    ///     Polls for the tray window until it exists or the time runs out.
    /// </summary>
    /// <param name="timeoutMs">Longest wait in milliseconds.</param>
    /// <returns>True once the tray window exists, false on timeout.</returns>
    public static bool WaitForTrayLoaded(int timeoutMs)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (FindWindowW(TrayWindowClass, null) == IntPtr.Zero)
        {
            if (DateTime.UtcNow >= deadline)
                return false;
            Thread.Sleep(PollIntervalMs);
        }

        return true;
    }
}
