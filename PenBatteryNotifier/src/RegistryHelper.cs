/*
 * Reads, writes and checks registry keys under one of five base hives, chosen by an int code. Each
 * public method first turns the code into a base key through GetHive, then opens the subkey path
 * below it and closes that subkey after use. The RegistryHives enum supplies those codes from
 * PenBatterySettings' RegKeyHive values, so callers cast an enum member to int. Failures come back
 * as false or null rather than as exceptions, and ReadRegistryKey and WriteRegistryKey also log
 * them through ErrorLog.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PenBatteryNotifier
{
    /// <summary>
    /// Hive codes of PenBatterySettings' RegistryHelper.RegKeyHive.
    /// </summary>
    public enum RegistryHives
    {
        /// <summary>
        /// Each member takes the numeric value of the matching RegKeyHive, so the same int names a
        /// hive in both places; GetHive switches on these values.
        /// </summary>
        HKEY_CLASSES_ROOT = PenBatterySettings.Common.RegistryHelper.RegKeyHive.ClassesRoot,
        HKEY_LOCAL_MACHINE = PenBatterySettings.Common.RegistryHelper.RegKeyHive.LocalMachine,
        HKEY_USERS = PenBatterySettings.Common.RegistryHelper.RegKeyHive.Users,
        HKEY_CURRENT_USER = PenBatterySettings.Common.RegistryHelper.RegKeyHive.CurrentUser,
        HKEY_CURRENT_CONFIG = PenBatterySettings.Common.RegistryHelper.RegKeyHive.CurrentConfig
    }

    public class RegistryHelper
    {
        /// <summary>
        /// Returns true only when the path opens under the hive. The subkey is opened read-only and
        /// closed at once. An unknown hive code gives a null base key, OpenSubKey then throws, and
        /// the catch turns that into false.
        /// </summary>
        public bool IsRegSubKeyValid(int KeyStore, string SubKeyPath)
        {
            bool isValid = true;
            try
            {
                RegistryKey Key = GetHive(KeyStore);
                RegistryKey SubKey = Key.OpenSubKey(SubKeyPath);

                if (SubKey == null)
                {
                    isValid = false;
                }
                SubKey?.Close();
            }
            catch (Exception)
            {
                isValid = false;
            }
            return isValid;
        }

        /// <summary>
        /// Returns null when the subkey or the named value is missing; otherwise returns the stored
        /// object as the registry gives it back, such as the string that WriteRegistryKey stores.
        /// </summary>
        public object ReadRegistryKey(int KeyStore, string SubKeyPath, string RegistryKey)
        {
            object retValue = null;

            try
            {
                RegistryKey hive = GetHive(KeyStore);
                RegistryKey objSubkey = hive.OpenSubKey(SubKeyPath);
                if (objSubkey == null)
                {
                    return null;
                }

                retValue = objSubkey.GetValue(RegistryKey);
                objSubkey.Close();
                if (retValue == null)
                {
                    return null;
                }
            }
            catch (Exception exception)
            {
                // The error is logged but not rethrown, so the caller gets whatever retValue held,
                // which is null unless GetValue had already returned.
                ErrorLog.WriteError("Exception in ReadRegistryKey : " + exception.Message + " " + exception.StackTrace);
            }

            return retValue;
        }

        public bool WriteRegistryKey(int KeyStore, string SubKeyPath, string RegistryKey, string Value)
        {
            bool retValue = false;

            try
            {
                RegistryKey Hive = GetHive(KeyStore);
                // The subkey is opened writable so that SetValue is allowed; if the path is
                // missing it is created instead, along with any missing parent keys.
                RegistryKey ObjSubkey = Hive.OpenSubKey(SubKeyPath, true);
                if (ObjSubkey == null)
                {
                    ObjSubkey = Hive.CreateSubKey(SubKeyPath);
                    if (ObjSubkey == null)
                    {
                        return false;
                    }
                }

                ObjSubkey.SetValue(RegistryKey, Value);
                ObjSubkey.Close();
                retValue = true;
            }
            catch (Exception exception)
            {
                ErrorLog.WriteError("Exception in ReadRegistryKey : " + exception.Message + " " + exception.StackTrace);
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Returns null rather than an empty list when the key has no subkeys. A missing path or
        /// unknown hive makes the SubKey call throw, and the empty catch also gives null, with
        /// nothing logged.
        /// </summary>
        public List<string> GetAllSubKeysOfRegistry(int KeyStore, string SubKeyPath)
        {
            string[] subKeyNames = null;
            List<string> Lst = null;
            try
            {
                RegistryKey Key = GetHive(KeyStore);

                RegistryKey SubKey = Key.OpenSubKey(SubKeyPath);

                subKeyNames = SubKey.GetSubKeyNames();
                SubKey.Close();

                if (subKeyNames.Length == 0)
                {
                    return null;
                }

                Lst = new List<string>();
                foreach (string sKey in subKeyNames)
                {
                    Lst.Add(sKey);
                }
            }
            catch (Exception)
            {
            }

            return Lst;
        }

        /// <summary>
        /// Any int outside the five RegistryHives values gives null, and each caller's try block
        /// catches the failure when it uses that null.
        /// </summary>
        private RegistryKey GetHive(int registryHive)
        {
            int status = registryHive;
            switch (status)
            {
                case (int)RegistryHives.HKEY_LOCAL_MACHINE:
                    return Registry.LocalMachine;
                case (int)RegistryHives.HKEY_CLASSES_ROOT:
                    return Registry.ClassesRoot;
                case (int)RegistryHives.HKEY_CURRENT_USER:
                    return Registry.CurrentUser;
                case (int)RegistryHives.HKEY_USERS:
                    return Registry.Users;
                case (int)RegistryHives.HKEY_CURRENT_CONFIG:
                    return Registry.CurrentConfig;
                default:
                    //the given registry key is not supported
                    return null;
            }
        }

    }
}
