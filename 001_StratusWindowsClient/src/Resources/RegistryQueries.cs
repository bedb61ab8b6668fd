/*
 * Gathers the registry locations the client reads as shared RegistryQuery instances, built once at
 * type initialization. Most are a single path appended to the Arp prefix from RegistryConstants,
 * so they follow whatever that prefix resolves to. The rest name a hive, key and value explicitly.
 */
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Resources;

public static class RegistryQueries
{
    /// <summary>
    /// Declared first because static initializers run in textual order, and every Arp-based field
    /// below reads it.
    /// </summary>
    private static readonly string Arp = RegistryConstants.GetArpFromArchitecture();

    public static readonly RegistryQuery RegistryApplicationServiceExecutable =
        new($@"{Arp}ExecutableServiceLocation");

    public static readonly RegistryQuery RegistryApplicationUiExecutable = new(
        $@"{Arp}ExecutableLocation");

    public static readonly RegistryQuery RegistryApplicationInstallationDirectory = new(
        $@"{Arp}InstallLocation");

    public static readonly RegistryQuery RegistryApplicationNormalDesktop = new(
        @"HKLM", @"SOFTWARE\EvsaTix\Driver", @"NormalDesktop");

    public static readonly RegistryQuery RegistryApplicationAlwaysOn = new(
        $@"{Arp}FlagAlwaysOn");

    public static readonly RegistryQuery RegistryApplicationMultiUser = new(
        $@"{Arp}FlagMulti");
    
    public static readonly RegistryQuery RegistryProtectionProfile = new(
        $@"{Arp}FlagProtectionProfile");

    /// <summary>
    /// RegistryLogLevel is the only query built on this prefix instead of Arp.
    /// </summary>
    private const string ArpSoftwareShared = @"HKLM\Software\\EvsaTix\\\";
    
    public static readonly RegistryQuery RegistryApplicationSamlEdge = new(
        @"HKLM", @"Software\\EvsaTix\\", @"StartSamlOnEdge");

    public static readonly RegistryQuery RegistryDefaultBrowser = new(
        @"HKCU",
        @"SOFTWARE\Microsoft\Windows\Shell\Associations\URLAssociations\https\UserChoice",
        @"ProgId");

    public static readonly RegistryQuery RegistryEdgeLocation = new(
        @"HKLM",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe",
        "");

    public static readonly RegistryQuery RegistryMachineGuid = new(
        @"HKLM", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

    public static readonly RegistryQuery RegistryUpdaterIsEnabled = new($@"{Arp}AutoUpdateEnabled");

    public static readonly RegistryQuery RegistryUpdaterUpgradeLocationQuery =
        new($@"{Arp}UpdaterUpgradePath");

    public static readonly RegistryQuery RegistryUpdaterUpgradedQuery = new(@"HKLM", @"Software\\EvsaTix\\Full",
        @"UpdaterUpgraded");

    public static readonly RegistryQuery RegistryLogLevel = new($@"{ArpSoftwareShared}LogLevel");

    public static readonly RegistryQuery RegistryIsPlap =
        new($@"{Arp}FlagPlap");

    /// <summary>
    /// A full path under HKCR\CLSID, not built from Arp.
    /// </summary>
    public static readonly RegistryQuery RegistryPlapDll =
        new(@"HKCR\CLSID\{9f8f27ee-8666-487f-9b88-60db141c304a}\InprocServer32\");

    public static readonly RegistryQuery RegistryAutoUpdateRebootRequiredQuery =
        new($@"{Arp}InstallerRebootRequired");

    /// <summary>
    /// Read by PlapApp.StartClientInstallation; an empty value, or a path to a file that does not
    /// exist, means no staged update.
    /// </summary>
    public static readonly RegistryQuery RegistryAutoUpdateRebootFileLocationQuery =
        new($@"{Arp}RebootFileLocation");
}
