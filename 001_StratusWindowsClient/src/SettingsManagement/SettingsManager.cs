/*
 * Implements the settings interface for the desktop side. Most values are read from and written to
 * the application's user settings, while autostart and the protection-profile mode come from the
 * registry. Most getters first reset the settings key, and every setter saves at once, so a
 * property access never leaves changes pending. The controller URL and the default profiles may be
 * stored encrypted; they are decrypted when that succeeds and used as stored otherwise. The
 * virtual members are the ones the service-side subclass overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;
using Shared.Client;
using Stratus.WindowsClient.WindowsUtils;
using ApplicationSettings = Torlavio.Stratus.WindowsClient.Properties.Application;

namespace Stratus.WindowsClient.SettingsManagement;

public class SettingsManager : ISettingsManager
{
    /// <summary>
    /// There is no setter, so this is false unless a subclass overrides it.
    /// </summary>
    public virtual bool IsService { get; }

    /// <summary>
    /// Static, so the value is shared by all managers and doesn't depend on an instance.
    /// </summary>
    internal static int LastMigration
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.LastMigration;
        }
        set
        {
            ApplicationSettings.Default.LastMigration = value;
            SaveApplicationSetting();
        }
    }

    public virtual Uri? ControllerUrl
    {
        get
        {
            SetApplicationKey();
            var controllerUrl = ApplicationSettings.Default.ControllerUrl?.Trim();
            // RelativeOrAbsolute accepts both a full URL and a bare host name. Text that is
            // neither is cleared, and the getter returns null.
            if (!string.IsNullOrEmpty(controllerUrl)
                && Uri.IsWellFormedUriString(controllerUrl, UriKind.RelativeOrAbsolute))
            {
                // Decryption is tried only after the well-formed check, so an encrypted value must
                // pass that check as stored. If decryption fails, the trimmed text is used as it
                // is.
                if (DecryptInstallerString(controllerUrl, out var decryptedControllerUrl))
                {
                    controllerUrl = decryptedControllerUrl;
                }

                // A host name without a scheme is an https URL, as the service's settings take it.
                return Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute)
                    ? new Uri(controllerUrl)
                    : new Uri($"https://{controllerUrl}");
            }

            // Clears the invalid value in memory only; there is no save call here.
            ApplicationSettings.Default.ControllerUrl = "";
            return null;
        }
        set
        {
            // Null is stored as an empty string, which the getter reads back as null.
            ApplicationSettings.Default.ControllerUrl = value?.ToString() ?? "";
            SaveApplicationSetting();
        }
    }

    public virtual IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get
        {
            SetApplicationKey();
            // Uses the same semicolon format as the service side. Empty segments are dropped, and
            // a null setting gives an empty list.
            return ApplicationSettings.Default.ProfilesControlledByAdminCollectives
                ?.Trim()
                .Split(";")
                .Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new List<string>();
        }
        set
        {
            // A null list is stored as an empty string, which reads back as an empty list.
            ApplicationSettings.Default.ProfilesControlledByAdminCollectives = string.Join(";", value ?? new List<string>());
            SaveApplicationSetting();
        }
    }

    /// <summary>
    /// Built anew on each access. Four values are fixed, and the script timeout and the
    /// device-claims interval come from the application settings. Unlike the other getters, this
    /// one doesn't reset the settings key first.
    /// </summary>
    public virtual TimeoutSettings TimeoutSettings => new(
        25,
        10,
        100,
        ApplicationSettings.Default.RunScriptTimeout,
        5000,
        ApplicationSettings.Default.DeviceClaimsUpdateInterval
    );

    public virtual bool DefaultRememberMe
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.DefaultRememberMe;
        }
    }


    public LogLevel LogLevel
    {
        get
        {
            SetApplicationKey();
            // Info is the fallback when the stored text doesn't parse as a LogLevel; parsing
            // ignores letter case.
            var logLevel = LogLevel.Info;
            try
            {
                if (!Enum.TryParse(ApplicationSettings.Default.LogLevel, true, out logLevel))
                    logLevel = LogLevel.Info;
            }
            catch (Exception)
            {
            }
            return logLevel;
        }
        set
        {
            // Any value outside the enum is stored as None.
            if (Enum.IsDefined(typeof(LogLevel), value))
                ApplicationSettings.Default.LogLevel = value.ToString();
            else
                ApplicationSettings.Default.LogLevel = LogLevel.None.ToString();
            SaveApplicationSetting();
        }
    }

    private static bool AutoStartKeyExists()
    {
        // Autostart counts as on only when this Run entry exists and StartupApproved doesn't mark
        // it disabled.
        var regQuery = new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\Evsatix SDP");
        return RegistryManager.RegKeyExists(regQuery, RegistryView.Default);
    }

    private static bool AutoStartApproved()
    {
        var regQuery = new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run\\Evsatix SDP");
        var approved = RegistryManager.ReadRegValue(regQuery, RegistryView.Default);
        // A missing StartupApproved value counts as approved.
        if (string.IsNullOrEmpty(approved))
            return true; // Default is true

        // This key should a binary value that should be in specific format to disable 
        return approved.Substring(2).All(hexChar => hexChar == '0');
    }

    public virtual bool AutoStart
    {
        get => AutoStartKeyExists() && AutoStartApproved();
        set
        {
            // Disabling removes only the Run entry and leaves any StartupApproved value as it is.
            if (!value) // Disable
            {
                RegistryManager.RemoveRegValue(new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\Evsatix SDP"), RegistryView.Default);
                return;
            }
            // Enable autostart
            if (!AutoStartKeyExists())
                RegistryManager.WriteRegValue(new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\Evsatix SDP"), ProgramPaths.RegistryInstallLocation, RegistryView.Default);
            // Removing a StartupApproved value that marks the entry disabled lets the Run entry
            // written above take effect. Without this step the getter would still report false.
            if (!AutoStartApproved())
                RegistryManager.RemoveRegValue(new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run\\Evsatix SDP"), RegistryView.Default);
        }
    }

    public bool AutoSaml
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.AutoSaml;
        }
        set
        {
            ApplicationSettings.Default.AutoSaml = value;
            SaveApplicationSetting();
        }
    }

    /// <summary>
    /// The desktop client is not the web client.
    /// </summary>
    public bool IsWeb => false;

    public bool NoIntroMessage
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.NoIntroMessage;
        }
        set
        {
            ApplicationSettings.Default.NoIntroMessage = value;
            SaveApplicationSetting();
        }
    }

    public bool PinCaching
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.PinCaching;
        }
        set
        {
            ApplicationSettings.Default.PinCaching = value;
            SaveApplicationSetting();
        }
    }

    public virtual bool HasUserApproval
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.HasUserApproval;
        }
        set
        {
            ApplicationSettings.Default.HasUserApproval = value;
            SaveApplicationSetting();
        }
    }

    /// <summary>
    /// This is the per-user Scripts folder; the service subclass uses the machine-wide one instead.
    /// </summary>
    public virtual string? ScriptsPath => ProgramPaths.GetScriptsPath();

    public bool HasPendingVersionUpdate
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.HasPendingVersionUpdate;
        }
        set
        {
            ApplicationSettings.Default.HasPendingVersionUpdate = value;
            SaveApplicationSetting();
        }
    }

    public string UpdateExecutableName
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.UpdateExecutableName;
        }
        set
        {
            ApplicationSettings.Default.UpdateExecutableName = value;
            SaveApplicationSetting();
        }
    }

    public string Profile
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.Profile;
        }
        set
        {
            ApplicationSettings.Default.Profile = value;
            SaveApplicationSetting();
        }
    }

    public virtual List<string>? DefaultProfiles
    {
        get
        {
            SetApplicationKey();
            var defaultProfiles = ApplicationSettings.Default.DefaultProfiles?.Trim();
            // An empty or missing setting gives null, not an empty list.
            if (string.IsNullOrEmpty(defaultProfiles))
                return null;
            if (DecryptInstallerString(defaultProfiles, out var decryptedDefaultProfiles))
            {
                defaultProfiles = decryptedDefaultProfiles;
            }

            // Unlike the profile lists above, empty segments are kept here, so "a;;b" gives three
            // entries.
            return defaultProfiles.Split(";").ToList();
        }
    }

    public string ConfirmedMessageOfTheDay
    {
        get
        {
            SetApplicationKey();
            return ApplicationSettings.Default.ConfirmedMessageOfTheDayPref;
        }
        set
        {
            ApplicationSettings.Default.ConfirmedMessageOfTheDayPref = value;
            SaveApplicationSetting();
        }
    }

    public bool AreScriptsDisabled
    {
        get
        {
            SetApplicationKey();
            // There is no setter here; this class only reads the value.
            return ApplicationSettings.Default.ScriptsDisabled;
        }
    }

    public bool ProtectionProfileMode
    {
        get
        {
            var query = RegistryQueries.RegistryProtectionProfile;
            var mode = RegistryManager.ReadRegValueInt(query, RegistryView.Default);
            // Only a value of 1 turns the mode on; any other value the registry read returns
            // counts as off.
            return mode == 1;
        }
    }

    /// <summary>
    /// Method called when a tenant configuration changes from Gui->Service (never called in Service)
    /// In Gui wipe any additional local userspace settings which might conflict with service side configuration
    /// </summary>
    public void Wipe()
    {
        // nop
    }

    private static void SetApplicationKey()
    {
        // Every read that calls this, and every save, uses the same settings key.
        ApplicationSettings.Default.SettingsKey = "";
    }

    private static void SaveApplicationSetting()
    {
        SetApplicationKey();
        // Save writes all application settings, not just the one that changed.
        ApplicationSettings.Default.Save();
    }

    private static bool DecryptInstallerString(string base64Str, out string? decryptedString)
    {
        try
        {
            // Any exception from decryption means the text is treated as not encrypted, so callers
            // keep the original text.
            decryptedString = Crypto.DecryptNoSalt(base64Str);
        }
        catch (Exception)
        {
            decryptedString = null;
            return false;
        }

        return true;
    }
}
