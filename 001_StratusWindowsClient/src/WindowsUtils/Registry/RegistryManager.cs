/*
 * Reads, writes and deletes values under one registry subkey, opening the hive in the chosen view
 * on each call. An instance holds only the hive, view and subkey path, and every method opens its
 * own keys. The static methods map a RegistryQuery's root name to a hive, build a manager for its
 * subkey and act on its value name, so callers need no instance. ReadString, Write and the delete
 * methods catch all exceptions and return null or false instead.
 */
using Microsoft.Win32;
using System;

namespace Stratus.WindowsClient.WindowsUtils.Registry
{
    public class RegistryManager
    {
        private readonly RegistryHive _registryHive;
        private readonly RegistryView _registryView;
        private readonly string _subKey;

        public RegistryManager(RegistryHive registryHive, RegistryView registryView, string subKey)
        {
            _registryHive = registryHive;
            _registryView = registryView;
            _subKey = subKey;
        }

        /// <summary>
        /// With no value name this only checks that the subkey opens; otherwise the value must
        /// exist and have a non-empty string form, so an empty string value counts as missing.
        /// </summary>
        private bool KeyExists(string keyName)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            using RegistryKey rk = baseKey.OpenSubKey(_subKey);
            if (rk is null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(keyName))
            {
                return true;
            }
            var retObj = rk.GetValue(keyName);
            return !string.IsNullOrEmpty(retObj?.ToString());
        }

        private int ReadInt(string keyName)
        {
            // Convert.ToInt32 turns a null string into 0, so a missing value reads as 0; text that
            // is not a decimal integer throws FormatException, which is not caught.
            return Convert.ToInt32(ReadString(keyName));
        }

        public string ReadString(string keyName)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            using RegistryKey rk = baseKey.OpenSubKey(_subKey);
            try
            {
                var retObj = rk?.GetValue(keyName);
                // Binary values come back as uppercase hex, for example bytes 0x0A and 0xFF give
                // "0AFF"; other kinds use ToString, and a missing subkey or value gives null.
                if (retObj is byte[] byteData)
                {
                    return Convert.ToHexString(byteData);
                }
                return retObj?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool Write(string keyName, object value)
        {
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                // Opens the subkey writable, or creates it when it does not exist, then sets the
                // value; SetValue picks the registry type from the value's runtime type.
                RegistryKey rk = baseKey.OpenSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (rk != null)
                {
                    rk.SetValue(keyName, value);
                    rk.Close();
                }
                else
                {
                    rk = baseKey.CreateSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    rk?.SetValue(keyName, value);
                    rk?.Close();
                }
                baseKey.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool DeleteValue(string keyName)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                using RegistryKey key = baseKey.CreateSubKey(_subKey);
                key?.DeleteValue(keyName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool DeleteSubKeyTree()
        {
            try
            {
                RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                // A missing subkey counts as success, so removing it twice returns true both
                // times.
                if (baseKey.OpenSubKey(_subKey) != null)
                {
                    baseKey.DeleteSubKeyTree(_subKey);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }




        // Below funcs does not require creating a new RegistryManager.
        public static bool RegKeyExists(
            RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.KeyExists(query.Value);
        }
        public static string ReadRegValue(
            RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.ReadString(query.Value);
        }
        public static int ReadRegValueInt(
            RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.ReadInt(query.Value);
        }
        public static bool WriteRegValue<T>(
            RegistryQuery query, T value, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.Write(query.Value, value);
        }
        public static bool RemoveRegValue(
            RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.DeleteValue(query.Value);
        }
        public static bool RemoveRegSubkey(
            RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var manager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return manager.DeleteSubKeyTree();
        }
        static RegistryHive ParseRegistryHive(string root)
        {
            // Names match exactly, case included; any other root, including an empty one, falls
            // back to HKEY_LOCAL_MACHINE.
            return root switch
            {
                @"HKEY_CLASSES_ROOT" or @"HKCR" => RegistryHive.ClassesRoot,
                @"HKEY_CURRENT_USER" or @"HKCU" => RegistryHive.CurrentUser,
                @"HKLM" or @"HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
                @"HKEY_USERS" or @"HKU" => RegistryHive.Users,
                @"HKCC" or @"HKEY_CURRENT_CONFIG" => RegistryHive.CurrentConfig,
                _ => RegistryHive.LocalMachine,
            };
        }
    }
}
