/*
 * Wraps Microsoft.Win32 registry access behind integer hive codes: each public method turns the
 * code into a root key through GetHive, opens the subkey path, and then reads, writes or lists
 * under it. Failures come back as false or null rather than as exceptions, and read and write
 * errors are also logged through ErrorLog.WriteError. The enums map hive names to those codes and
 * pen types to ActivePenDeviceTypes values.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PenBatterySettings.Common
{
    public class RegistryHelper
    {
        /// <summary>
        /// Callers cast these values to int and pass them as KeyStore, and GetHive maps them back
        /// to a root key.
        /// </summary>
        public enum RegKeyHive
        {
            ClassesRoot = 0,
            LocalMachine = 1,
            Users = 2,
            CurrentUser = 3,
            CurrentConfig = 4
        }

        /// <summary>
        /// Reuses the LocalMachine and CurrentUser codes, so a value of this enum can also be cast
        /// to int and passed as KeyStore.
        /// </summary>
        public enum RootRegOption { LocalMachine = RegKeyHive.LocalMachine, CurrentUser = RegKeyHive.CurrentUser }

        /// <summary>
        /// Selects the notification registry path; the values are the ActivePenDeviceTypes pen types.
        /// </summary>
        public enum PenType { ASIC_AAAA_Pen = Model.ActivePenDeviceTypes.DEVICE_TYPE_MCU_AAAA, Super_Cap_Pen = Model.ActivePenDeviceTypes.DEVICE_TYPE_SUPERCAP_AAAA }

        /// <summary>
        /// Returns true only when the subkey opens, and closes it again at once. A hive code that
        /// GetHive does not map also yields false, because the call on the null root throws and
        /// that exception is caught.
        /// </summary>
        public bool IsRegSubKeyValid(int KeyStore, string SubKeyPath)
        {
            bool isRegistryValid = true;
            try
            {
                RegistryKey regKey = GetHive(KeyStore);

                RegistryKey subKey1 = regKey.OpenSubKey(SubKeyPath);

                if (subKey1 == null)
                {
                    isRegistryValid = false;
                }
                subKey1?.Close();
            }
            catch (Exception)
            {
                isRegistryValid = false;
            }

            return isRegistryValid;
        }

        /// <summary>
        /// Returns the value as the registry stores it, or null when the subkey or value is absent.
        /// Exceptions are logged and not rethrown.
        /// </summary>
        public object ReadRegistryKey(int KeyStore, string SubKeyPath, string RegistryKey)
        {
            object retValue = null;

            try
            {
                RegistryKey regKey = GetHive(KeyStore);

                RegistryKey subKey1 = regKey.OpenSubKey(SubKeyPath);

                if (subKey1 == null)
                    return null;

                retValue = subKey1.GetValue(RegistryKey);
                subKey1.Close();

                if (retValue == null)
                    return null;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in ReadRegistryKey : " + ex.Message + " " + ex.StackTrace);
            }

            return retValue;
        }

        /// <summary>
        /// Opens the subkey for writing, or creates the whole path if it is missing. Value is
        /// passed as a string, so it is stored as a string value. Returns true only after SetValue
        /// and Close both succeed.
        /// </summary>
        public bool WriteRegistryKey(int KeyStore, string SubKeyPath, string RegistryKey, string Value)
        {
            bool isSuccessFulOperation = false;
            try
            {
                RegistryKey regKey = GetHive(KeyStore);

                RegistryKey subKey1 = regKey.OpenSubKey(SubKeyPath, true);

                if (subKey1 == null)
                {
                    subKey1 = regKey.CreateSubKey(SubKeyPath);

                    if (subKey1 == null)
                    {
                        return false;
                    }
                }


                subKey1.SetValue(RegistryKey, Value);
                subKey1.Close();

                isSuccessFulOperation = true;

            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in ReadRegistryKey : " + ex.Message + " " + ex.StackTrace);
                isSuccessFulOperation = false;
            }

            return isSuccessFulOperation;
        }

        /// <summary>
        /// Returns null when the path does not open, because the exception that follows is caught,
        /// and also when the key has no subkeys. Otherwise it returns a new list holding each child
        /// name.
        /// </summary>
        public List<string> GetAllSubKeysOfRegistry(int KeyStore, string SubKeyPath)
        {
            string[] subKeysName = null;
            List<string> subKeyList = null;

            try
            {
                RegistryKey regKey = GetHive(KeyStore);
                RegistryKey reg = regKey.OpenSubKey(SubKeyPath);
                subKeysName = reg.GetSubKeyNames();
                reg.Close();

                if (subKeysName.Length == 0)
                    return null;

                subKeyList = new List<string>();
                foreach (String subKey in subKeysName)
                {
                    subKeyList.Add(subKey);
                }
            }
            catch (Exception)
            { }

            return subKeyList;
        }

        /// <summary>
        /// Maps the enum codes to root keys, so 3 gives Registry.CurrentUser. Any other int gives
        /// null, and callers rely on their own try blocks to absorb the failure that follows.
        /// </summary>
        private RegistryKey GetHive(int registryHive)
        {
            RegKeyHive keyStore = (RegKeyHive)registryHive;

            switch (keyStore)
            {
                case RegKeyHive.LocalMachine:
                    return Microsoft.Win32.Registry.LocalMachine;
                case RegKeyHive.ClassesRoot:
                    return Microsoft.Win32.Registry.ClassesRoot;
                case RegKeyHive.CurrentUser:
                    return Microsoft.Win32.Registry.CurrentUser;
                case RegKeyHive.Users:
                    return Microsoft.Win32.Registry.Users;
                case RegKeyHive.CurrentConfig:
                    return Microsoft.Win32.Registry.CurrentConfig;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Hive codes passed as int KeyStore, from RegistryHelper.RegKeyHive.
    /// </summary>
    public static class HKeyNames
    {
        public const int HKEY_LOCAL_MACHINE = (int)RegistryHelper.RegKeyHive.LocalMachine;
    }
}
