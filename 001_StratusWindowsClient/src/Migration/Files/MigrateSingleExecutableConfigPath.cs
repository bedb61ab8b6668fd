using System.Configuration;
using Shared.Debug;
using Shared.Utility;

using Stratus.WindowsClient.Migration;

namespace Stratus.WindowsClient.Migration.Files;

/// <summary>
/// In 6.7.3 we are changing the way the Evsatix SDP configuration file path is resolved.<br/>
/// Before, to identify a cluster running tunnels, we appended the unique identifier of the controller as a directory<br/>
/// from which the config file were persisted. For example:<br/> 
/// Controller unique identifier is: https://localhost:443/profiles/profile.zip<br/>
/// Before ~> %APPDATA%/Evsatix_SDP_Service_Url_https_co-d9f1a4f91f213e0c/<br/>
/// This will cause problems when upgrading from 6.7.x to 6.8, because we are going to use a different hash algorithm to<br/>
/// resolve the cluster location on disk.
/// After ~> %APPDATA%/Evsatix_SDP_Service_Url/<br/>
///
/// This class migrate configuration files from %APPDATA%/Evsatix_SDP_Service_Url_https_co-d9f1a4f91f213e0c/ (Before)<br/>
/// to %APPDATA%/Evsatix_SDP_Service_Url/ (After) in Windows.
/// </summary>
internal class MigrateSingleExecutableConfigPath : MigrationTemplate
{
    /// <summary>
    /// The number passed to the base constructor is handed to MigrationTemplate as is; its meaning
    /// is defined there.
    /// </summary>
    public MigrateSingleExecutableConfigPath() : base(1)
    {
    }

    public override IEnumerable<Task> MigrationApplication()
    {
        return new List<Task> {Task.Run(MoveConfigFileToSingleExecutablePath)};
    }

    /// <summary>
    /// Returns the per-user config file path even when the file is broken, because a
    /// ConfigurationException still carries the file name it failed on.
    /// </summary>
    private static string GetDefaultExeConfigPath(ConfigurationUserLevel userLevel)
    {
        try
        {
            // exePath would typically look like this:
            // 
            //   C:\Documents and Settings\<user>\Local Settings\Application Data\CompanyName.AppName.vshost.exe_Url_vrityjtcziitv3eddgitynpomwyh3ejf\1.0.0.0
            //
            // where:
            //
            //   CompanyName is taken from the AssemblyCompanyAttribute
            //   AppName is taken from the AssemblyTitleAttribute
            //   1.0.0.0 is from the AssemblyVersionAttribute.
            //   For versioning to work, you have to supply a value for the AssemblyVersion - the default value "1.0.0.0" won't work
            var config = ConfigurationManager.OpenExeConfiguration(userLevel);
            return config.FilePath;
        }
        catch (ConfigurationException e)
        {
            // Falling back to the failing file name keeps the migration going for a corrupt
            // config; the path can be null if the exception has no file name.
            return e.Filename;
        }
    }

    private static void MoveConfigFileToSingleExecutablePath()
    {
        Log.Debug("Migrating Evsatix config from the old one to single executable one.");
        var configFile = GetDefaultExeConfigPath(ConfigurationUserLevel.PerUserRoaming);
        Log.Debug($"Config file: {configFile}");
        // The config file sits in a version folder under the app folder, so two Parent steps give
        // the app folder that is the migration target.
        var configFolderBefore = string.IsNullOrEmpty(configFile) ? null : new DirectoryInfo(configFile).Parent?.Parent;
        if (configFolderBefore is null)
        {
            Log.Error($"Invalid config file path '{configFile}'");
            return;
        }

        // If there is already a configuration do nothing
        if (Directory.Exists(configFolderBefore.FullName))
        {
            Log.Debug("Configuration already exists, skipping migration");
            return;
        }

        // Only the first folder with the old per-cluster prefix is migrated; any others are left
        // in place.
        var evsatixFolder = configFolderBefore.Parent?.GetDirectories().FirstOrDefault(directory =>
            directory.Name.StartsWith("Evsatix_SDP_Service_Url_"));
        if (evsatixFolder is null || !evsatixFolder.Exists)
        {
            Log.Debug("Nothing to migrate.");
            return;
        }

        var destination = configFolderBefore.FullName;

        List<DirectoryInfo> directories;
        try
        {
            Log.Debug("Find migration directories");
            directories = new List<DirectoryInfo>(evsatixFolder.GetDirectories());
        }
        catch (DirectoryNotFoundException)
        {
            // Nothing to migrate
            return;
        }
        catch (Exception e) when (e is ArgumentException or UnauthorizedAccessException)
        {
            Log.Warn($"Unable to retrieve directories during migration. '{e.Message}'");
            return;
        }

        // An empty old folder leaves nothing to copy, and skipping here also stops it from being
        // deleted.
        if (directories.Count == 0)
        {
            Log.Debug("No directories to migrate found");
            return;
        }

        // Only the newest version folder's settings are carried over; older version folders are
        // dropped when the old folder is removed.
        var newestPath = Filesystem.GetMaxVersionInDirs(evsatixFolder.GetDirectories());
        if (newestPath == null)
        {
            Log.Debug("Unable to migrate client configuration - no version folder found");
            return;
        }

        // The copy source is the parent of the newest entry returned, which holds the
        // configuration file.
        var sourcePath = newestPath.Parent?.FullName; // Name of directory containing the configuration file
        if (string.IsNullOrEmpty(sourcePath))
        {
            Log.Debug("Unable to migrate client configuration - invalid version directory ");
            return;
        }

        // The copy runs before the old folder is removed, so a copy that throws leaves the source
        // in place.
        Filesystem.CopyFiles(sourcePath, destination);
        Filesystem.RemoveFolder(evsatixFolder.FullName, false);
    }
}
