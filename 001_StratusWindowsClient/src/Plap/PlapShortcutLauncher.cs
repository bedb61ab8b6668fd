/*
 * Handles a URL by launching the executable at the given path in the current user's session,
 * passing the URL as an argument, and waiting for that process.
 */
using System;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap;

public class PlapShortcutLauncher: IShortcutHandler
{
    private string _servicePath;
    public PlapShortcutLauncher(string servicePath)
    {
        _servicePath = servicePath;
    }
    
    public event WeblinkActivatedDelegate WeblinkActivated
    {
        // Both accessors are empty, so handlers are never stored and this event never fires.
        add { }
        remove { }
    }

    public bool HandleUrl(string url)
    {
        try
        {
            var processInfo = ProcessExtensions.StartProcessAsCurrentUser(_servicePath, GetLaunchString(url));
            
            ProcessExtensions.WaitForProcess(processInfo, 60_000);

            return true;
        }
        catch (Exception e)
        {
            Log.Error($"Failed to launch application as user {e.Message}");
            
            return false;
        }
    }

    private static string GetLaunchString(string url)
    {
        var escapedUrl = (url ?? string.Empty).Replace("\"", "%22");
        // Quotes are already encoded as %22, so only trailing backslashes could escape the closing
        // quote; doubling them keeps them literal for the Windows argument parser. For example,
        // a\b\ becomes "a\b\\", which parses back to a\b\.
        var trailingBackslashes = escapedUrl.Length - escapedUrl.TrimEnd('\\').Length;
        escapedUrl += new string('\\', trailingBackslashes);

        return $" utility -o \"{escapedUrl}\"";
    }
}
