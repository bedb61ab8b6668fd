using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Torlavio.Stratus.WindowsClient.Properties
{
    /// <summary>
    /// The client's user-scoped settings, kept in the user's roaming user.config, where the
    /// migration looks for them.
    /// </summary>
    [SettingsManageability(SettingsManageability.Roaming)]
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed class Application : ApplicationSettingsBase
    {
        private static readonly Application DefaultInstance = (Application)Synchronized(new Application());

        public static Application Default => DefaultInstance;

        /// <summary>
        /// Set until the settings of an earlier version have been upgraded.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get => (bool)this[nameof(UpgradeRequired)];
            set => this[nameof(UpgradeRequired)] = value;
        }

        /// <summary>
        /// Set while a downloaded client update waits to be installed.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool HasPendingVersionUpdate
        {
            get => (bool)this[nameof(HasPendingVersionUpdate)];
            set => this[nameof(HasPendingVersionUpdate)] = value;
        }

        /// <summary>
        /// The id of the last migration that ran.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public int LastMigration
        {
            get => (int)this[nameof(LastMigration)];
            set => this[nameof(LastMigration)] = value;
        }

        /// <summary>
        /// The controller's URL; the installer may write it encrypted.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string ControllerUrl
        {
            get => (string)this[nameof(ControllerUrl)];
            set => this[nameof(ControllerUrl)] = value;
        }

        /// <summary>
        /// Collectives whose profiles an administrator controls, ';' separated.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string ProfilesControlledByAdminCollectives
        {
            get => (string)this[nameof(ProfilesControlledByAdminCollectives)];
            set => this[nameof(ProfilesControlledByAdminCollectives)] = value;
        }

        /// <summary>
        /// How long a device script may run.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("60")]
        public int RunScriptTimeout
        {
            get => (int)this[nameof(RunScriptTimeout)];
            set => this[nameof(RunScriptTimeout)] = value;
        }

        /// <summary>
        /// How often device claims are collected again.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("60")]
        public int DeviceClaimsUpdateInterval
        {
            get => (int)this[nameof(DeviceClaimsUpdateInterval)];
            set => this[nameof(DeviceClaimsUpdateInterval)] = value;
        }

        /// <summary>
        /// Whether &quot;remember me&quot; starts checked.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool DefaultRememberMe
        {
            get => (bool)this[nameof(DefaultRememberMe)];
            set => this[nameof(DefaultRememberMe)] = value;
        }

        /// <summary>
        /// The name of the log level.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("Info")]
        public string LogLevel
        {
            get => (string)this[nameof(LogLevel)];
            set => this[nameof(LogLevel)] = value;
        }

        /// <summary>
        /// Whether SAML sign-in starts by itself.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool AutoSaml
        {
            get => (bool)this[nameof(AutoSaml)];
            set => this[nameof(AutoSaml)] = value;
        }

        /// <summary>
        /// Whether certificate PINs are kept.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool PinCaching
        {
            get => (bool)this[nameof(PinCaching)];
            set => this[nameof(PinCaching)] = value;
        }

        /// <summary>
        /// Whether the user has approved the client.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool HasUserApproval
        {
            get => (bool)this[nameof(HasUserApproval)];
            set => this[nameof(HasUserApproval)] = value;
        }

        /// <summary>
        /// The file name of the downloaded update.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string UpdateExecutableName
        {
            get => (string)this[nameof(UpdateExecutableName)];
            set => this[nameof(UpdateExecutableName)] = value;
        }

        /// <summary>
        /// The selected profile.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string Profile
        {
            get => (string)this[nameof(Profile)];
            set => this[nameof(Profile)] = value;
        }

        /// <summary>
        /// Profiles the installer provides, ';' separated; the installer may write them encrypted.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string DefaultProfiles
        {
            get => (string)this[nameof(DefaultProfiles)];
            set => this[nameof(DefaultProfiles)] = value;
        }

        /// <summary>
        /// The message of the day the user confirmed last.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string ConfirmedMessageOfTheDayPref
        {
            get => (string)this[nameof(ConfirmedMessageOfTheDayPref)];
            set => this[nameof(ConfirmedMessageOfTheDayPref)] = value;
        }

        /// <summary>
        /// Whether device scripts are disabled.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool ScriptsDisabled
        {
            get => (bool)this[nameof(ScriptsDisabled)];
            set => this[nameof(ScriptsDisabled)] = value;
        }

        /// <summary>
        /// Whether the introduction message stays hidden.
        /// </summary>
        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool NoIntroMessage
        {
            get => (bool)this[nameof(NoIntroMessage)];
            set => this[nameof(NoIntroMessage)] = value;
        }
    }
}
