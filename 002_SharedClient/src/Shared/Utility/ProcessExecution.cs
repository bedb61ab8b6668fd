using System.ComponentModel;
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility;

/// <summary>
/// Opens URLs in other programs.
/// </summary>
public static class ProcessExecution
{
    /// <summary>
    /// Opens the URL with the system's default handler; false when it could not be started.
    /// </summary>
    public static bool OpenUrl(string url)
    {
        return Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Opens the URL with the given program, the arguments coming before the URL; false when the
    /// program could not be started.
    /// </summary>
    public static bool OpenUrl(string executable, string url, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.ArgumentList.Add(url);
        return Start(startInfo);
    }

    private static bool Start(ProcessStartInfo startInfo)
    {
        try
        {
            using var process = Process.Start(startInfo);
            return process != null || startInfo.UseShellExecute;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException or PlatformNotSupportedException)
        {
            Log.Warn($"Unable to start '{startInfo.FileName}': {e.Message}");
            return false;
        }
    }
}
