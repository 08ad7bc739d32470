/*
 * Reads machine identity strings from the BIOS description key under HKEY_LOCAL_MACHINE through
 * RegistryHelper and returns them as plain text. Each property calls its matching Get method on
 * every read and stores the result in a backing field, so nothing is cached and every access reads
 * the registry again. Every registry-backed method returns an empty string when the value is
 * absent or the read throws, and logs the stack trace in the throwing case. Brand and sub-brand
 * are both cut from the SystemVersion value rather than read from entries of their own.
 */
using System;

namespace PenBatterySettings.Common
{
    public class SystemInformation
    {
        #region Class Members

        const string regHiveLocalMachine = @"HKEY_LOCAL_MACHINE";
        const string regKeyPathSystemInfo = @"HARDWARE\DESCRIPTION\SYSTEM\BIOS";
        const string regKeyNameMtmInfo = "SystemProductName";
        const string regKeyNameFamilyNameInfo = "SystemVersion";
        const string regKeyNameMachineManufacturerName = "SystemManufacturer";

        /// <summary>
        /// One helper instance serves all registry reads made by this object.
        /// </summary>
        RegistryHelper regHlpr = new RegistryHelper();

        string _systemMtmInformation;
        string _systemManufacturerInformation;
        string _systemFamilyInformation;
        string _systemBrandInformation;
        string _systemSubBrandInformation;

        #endregion Class Members

        #region Public Members

        /// <summary>
        /// Re-reads the registry on every access, and the backing field only holds the latest
        /// result.
        /// </summary>
        public string SystemMtmInformation
        {
            get
            {
                _systemMtmInformation = GetMachineMtmInformation();
                return _systemMtmInformation;
            }
        }

        public string SystemManufacturerInformation
        {
            get
            {
                _systemManufacturerInformation = GetMachineManufacturerInformation();
                return _systemManufacturerInformation;
            }
        }

        public string SystemFamilyInformation
        {
            get
            {
                _systemFamilyInformation = GetMachineFamilyInformation();
                return _systemFamilyInformation;
            }
        }

        public string SystemBrandInformation
        {
            get
            {
                _systemBrandInformation = GetMachineBrandInformation();
                return _systemBrandInformation;
            }
        }

        public string SystemSubBrandInformation
        {
            get
            {
                _systemSubBrandInformation = GetMachineSubBrandInformation();
                return _systemSubBrandInformation;
            }
        }

        /// <summary>
        /// Returns SystemProductName as text, or an empty string when the value is missing or the
        /// read fails.
        /// </summary>
        public string GetMachineMtmInformation()
        {
            string mtm = "";
            try
            {
                object value = regHlpr.ReadRegistryKey(HKeyNames.HKEY_LOCAL_MACHINE,
                                    regKeyPathSystemInfo, regKeyNameMtmInfo);
                if (null != value)
                {
                    mtm = value.ToString();
                }
                else
                {
                    mtm = "";
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message.
                ErrorLog.WriteError("Exception in GetMachineMtmInformation : " + ex.StackTrace);
                mtm = "";
            }

            return (mtm);
        }

        /// <summary>
        /// Returns the raw SystemVersion text, the same value that the brand and sub-brand methods
        /// split.
        /// </summary>
        public string GetMachineFamilyInformation()
        {
            string family = "";
            try
            {
                object value = regHlpr.ReadRegistryKey(HKeyNames.HKEY_LOCAL_MACHINE,
                                    regKeyPathSystemInfo, regKeyNameFamilyNameInfo);
                if (null != value)
                {
                    family = value.ToString();
                }
                else
                {
                    family = "";
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in GetMachineFamilyInformation : " + ex.StackTrace);
                family = "";
            }

            return (family);
        }

        /// <summary>
        /// Keeps the text before the first "Pad" in SystemVersion, e.g. "AbcPad X1" gives "Abc" and
        /// "Pad 7" gives an empty string. When "Pad" is absent the whole value is returned. The
        /// match is ordinal and case-sensitive.
        /// </summary>
        public string GetMachineBrandInformation()
        {
            string family = "";
            try
            {
                object value = regHlpr.ReadRegistryKey(HKeyNames.HKEY_LOCAL_MACHINE,
                                   regKeyPathSystemInfo, regKeyNameFamilyNameInfo);
                if (null != value)
                {
                    string[] strArray1 = { "Pad" };
                    string[] strSubStrArray1 = null;
                    strSubStrArray1 = value.ToString().Split(strArray1, StringSplitOptions.None);
                    if (strSubStrArray1.Length > 0)
                        family = strSubStrArray1[0];
                    else if (strSubStrArray1.Length == 0)
                    {
                        char[] deliminator = { ' ' };
                        strSubStrArray1 = value.ToString().Split(deliminator);
                        if (strSubStrArray1.Length > 0)
                            family = strSubStrArray1[0];
                        else
                            family = "";
                    }
                }
                else
                {
                    family = "";
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in GetSystemBrandInformation : " + ex.StackTrace);
                family = "";
            }
            return (family);
        }
        /// <summary>
        /// Returns the first space-separated token of SystemVersion, e.g. "AbcPad X1" gives
        /// "AbcPad". A leading space produces an empty first token and so an empty result.
        /// </summary>
        public string GetMachineSubBrandInformation()
        {
            String subbrand = "";
            try
            {
                object value = regHlpr.ReadRegistryKey(HKeyNames.HKEY_LOCAL_MACHINE,
                                                        regKeyPathSystemInfo, regKeyNameFamilyNameInfo);
                if (null != value)
                {
                    char[] deliminator = { ' ' };
                    string[] strSubStrArray1 = value.ToString().Split(deliminator);
                    if (strSubStrArray1.Length > 0)
                        subbrand = strSubStrArray1[0];
                    else
                        subbrand = "";
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in GetMachineSubBrandInformation : " + ex.StackTrace);
                subbrand = "";
            }

            return (subbrand);
        }


        /// <summary>
        /// Returns SystemManufacturer, the text that SystemInformationValidator searches for
        /// manufacturer names.
        /// </summary>
        public string GetMachineManufacturerInformation()
        {
            string manufacturer = "";
            try
            {
                object value = regHlpr.ReadRegistryKey(HKeyNames.HKEY_LOCAL_MACHINE, 
                                                regKeyPathSystemInfo, regKeyNameMachineManufacturerName);
                if (null != value)
                {
                    manufacturer = value.ToString();
                }
                else
                {
                    manufacturer = "";
                }

            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in GetMachineManufacturerInformation : " + ex.StackTrace);
                manufacturer = "";
            }

            return (manufacturer);
        }

        /// <summary>
        /// Uses the current region's English display name, e.g. "United States", with no registry
        /// access.
        /// </summary>
        public string GetCountryName()
        {
            string CountryName = System.Globalization.RegionInfo.CurrentRegion.EnglishName;
            return CountryName;
        }
        /// <summary>
        /// Returns the current formatting culture's name, such as "en-US", which is not the UI
        /// culture that ResourceHelper uses.
        /// </summary>
        public string GetLanguageName()
        {
            string CountryName = System.Globalization.CultureInfo.CurrentCulture.Name;
            return CountryName;
        }
        #endregion Public Members
    }
}
