/*
 * Builds the process settings for .vbs scripts, run through cscript without its logo banner in a
 * hidden window from the user's profile folder.
 */
using System.Diagnostics;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SystemInformation.Script;

internal class VbScriptExtension() : ScriptExtensionHandler(".vbs")
{
    public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
    {
        // The path is quoted; args are appended exactly as given.
        return new ProcessStartInfo
        {
            FileName = WindowsPaths.CscriptPath,
            Arguments = $"//Nologo \"{filePath}\" {args}",
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
    }
}
