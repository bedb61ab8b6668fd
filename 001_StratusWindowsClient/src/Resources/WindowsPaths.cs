/*
 * Resolves full paths to Windows system tools, each computed once when the class initializes.
 */
using System;
using System.IO;

namespace Stratus.WindowsClient.Resources;

public static class WindowsPaths
{
    /// <summary>
    /// Must stay above the path fields: static initializers run in order, and GetSysNativePath
    /// would otherwise see null.
    /// </summary>
    private static readonly string WindowsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);

    private static string GetSysNativePath()
    {
        // A 32-bit process on 64-bit Windows is redirected away from system32; the sysnative alias
        // reaches the real 64-bit folder.
        if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
        {
            return Path.Combine(WindowsPath, "sysnative");
        }

        return Path.Combine(WindowsPath, "system32");
    }
    
    public static readonly string SshPath = Path.Combine(GetSysNativePath(), "openssh", "ssh.exe");

    public static readonly string PowerShellPath =
        Path.Combine(GetSysNativePath(), "WindowsPowerShell", "v1.0", "powershell.exe");

    public static readonly string ScPath = Path.Combine(GetSysNativePath(), "sc.exe");

    public static readonly string CscriptPath = Path.Combine(GetSysNativePath(), "cscript.exe");

    public static readonly string CmdPath = Path.Combine(GetSysNativePath(), "cmd.exe");
}
