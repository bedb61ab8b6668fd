/*
 * Builds the process settings used to run .ps1 scripts. PowerShell runs the file without a
 * profile, input or prompts, under the RemoteSigned policy, in a hidden window, from the user's
 * profile folder.
 */
using System.Diagnostics;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SystemInformation.Script;

internal class PowerShellScriptExtension() : ScriptExtensionHandler(".ps1")
{
    public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
    {
        // The path is quoted; args are appended unquoted, so callers must quote any argument that
        // contains spaces.
        return new ProcessStartInfo
        {
            FileName = WindowsPaths.PowerShellPath,
            Arguments =
                $"-inputformat none -ExecutionPolicy RemoteSigned -NonInteractive -NoProfile -File \"{filePath}\" {args}",
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
    }
}
