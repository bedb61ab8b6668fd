/*
 * Builds the file-system locations the client uses: the installed UI executable, taken once from a
 * registry value, a temp folder, per-user folders under the roaming application data folder, and a
 * machine-wide folder under common application data. Paths are combined again on each call. Only
 * the logs folder and the program-data folder are created when asked for; the other methods return
 * a path without touching the disk.
 */
using System;
using System.IO;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;

namespace Stratus.WindowsClient.Resources;

internal static class ProgramPaths
{
    /// <summary>
    /// Computed once, when the class is first used; if the registry read returns null, string
    /// concatenation treats it as empty and the result starts with \Ui\.
    /// </summary>
    public static readonly string RegistryInstallLocation = GetRegistryInstallLocation() + "\\Ui\\Evsatix SDP.exe";
    public static readonly string TempEvsaTixPath = Path.Combine(Path.GetTempPath(), "Evsatix");

    private static string? GetRegistryInstallLocation()
    {
        return RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory, RegistryView.Default);
    }

    private static string GetLocalConfigPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evsatix");
    }

    public static string GetLocalProfilePath()
    {
        return Path.Combine(GetLocalConfigPath(), "Profiles");
    }

    public static string GetLocalServiceProfilePath()
    {
        return Path.Combine(GetLocalConfigPath(), "ServiceProfiles");
    }
    
    public static string GetLocalProfileConfigurationsPath()
    {
        return Path.Combine(GetLocalConfigPath(), "ProfileConfigurations");
    }

    public static string GetRefreshTokensPath()
    {
        return Path.Combine(GetLocalConfigPath(), "RefreshTokens");
    }

    public static string GetLogsPath()
    {
        var path = Path.Combine(GetLocalConfigPath(), "Logs");
        // The folder is created before the path is returned, so callers can open log files in it
        // straight away.
        Shared.Utility.Filesystem.CreateDirectory(path);
        return path;
    }

    public static string GetScriptsPath()
    {
        return Path.Combine(GetLocalConfigPath(), "Scripts");
    }

    public static string GetProgramDataPath(string applicationName)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), applicationName);
        Shared.Utility.Filesystem.CreateDirectory(path);
        return path;
    }
}
