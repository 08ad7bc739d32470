using System;
using System.Collections.Generic;
using System.Linq;

namespace PenBatterySettings.Common
{
    public class SystemInformationValidator
    {
        const string manufacturerCaltetix = "CALTETIX";
        const string manufacturerEvritra = "EVRITRA";
        const string hiddevicesclasssubkey = @"SYSTEM\ControlSet001\Control\Class\{745a17a0-74d3-11d0-b6fe-00a0c90f57da}";
        const string driverdesckeyname = @"DriverDesc";
        const string driverversionkeyname = @"DriverVersion";
        const string driverinfnamekeyname = @"InfPath";
        const string wacomdevicedescription = @"Wacom Device";
        const string oldwacomdriverversion = @"3.4.0.3";


        SystemInformation sysInfo = new SystemInformation();
        RegistryHelper regHelper = new RegistryHelper();
        bool _isCALTETIXManufacturedMachine;
        bool _isEvritraManufacturedMachine;
        bool _isOldWintabInstalled;

        /// <summary>
        /// Nothing is cached: each read queries the registry again through SystemInformation.
        /// </summary>
        public bool IsCALTETIXManufacturedMachine
        {
            get
            {
                _isCALTETIXManufacturedMachine = CheckIfCALTETIXManufacturedMachine();
                return _isCALTETIXManufacturedMachine;
            }
        }
        public bool IsEvritraManufacturedMachine
        {
            get
            {
                _isEvritraManufacturedMachine = CheckIfEvritraManufacturedMachine();
                return _isEvritraManufacturedMachine;
            }
        }

        public bool IsOldWintabInstalled
        {
            get
            {
                _isOldWintabInstalled = CheckIfOldWintabInstalled();
                return _isOldWintabInstalled;
            }
        }

        private bool CheckIfCALTETIXManufacturedMachine()
        {
            bool isCaltetixMachine = false;
            // Contains is ordinal and case-sensitive: "CALTETIX Corp" matches, "Caltetix" does not.
            if (sysInfo.SystemManufacturerInformation.Contains(manufacturerCaltetix))
            {
                isCaltetixMachine = true;
            }

            return isCaltetixMachine;
        }

        private bool CheckIfEvritraManufacturedMachine()
        {
            bool isEvritraMachine = false;
            // Uses the same ordinal, case-sensitive substring test as the manufacturerCaltetix
            // check, and an empty manufacturer string yields false.
            if (sysInfo.SystemManufacturerInformation.Contains(manufacturerEvritra))
            {
                isEvritraMachine = true;
            }

            return isEvritraMachine;
        }

        bool CheckIfOldWintabInstalled()
        {
            bool IsOldWintabInstalled = false;

            if (null == regHelper)
                return false;

            try
            {
                // Subkeys are enumerated only when the class key opens; otherwise the method
                // returns false.
                if (regHelper.IsRegSubKeyValid(HKeyNames.HKEY_LOCAL_MACHINE, 
                                                hiddevicesclasssubkey))
                {
                    List<string> subkeylist = regHelper.GetAllSubKeysOfRegistry(
                                                    HKeyNames.HKEY_LOCAL_MACHINE,hiddevicesclasssubkey);
                    if (subkeylist.Count == 0)
                    {
                        IsOldWintabInstalled = false;
                        return IsOldWintabInstalled;
                    }
                    foreach (string subkey in subkeylist)
                    {
                        // Each device entry is a child of the class key, so its values are read
                        // from the combined path.
                        string subhidclassSubkey = hiddevicesclasssubkey + @"\" + subkey;
                        object value = regHelper.ReadRegistryKey(HKeyNames.HKEY_LOCAL_MACHINE, 
                                                                subhidclassSubkey, driverdesckeyname);
                        if (null != value)
                        {
                            string descriptionname = value.ToString();
                            // The description match ignores case under the current culture.
                            // Entries with another description, or with no DriverDesc, are
                            // skipped.
                            if (descriptionname.Equals(wacomdevicedescription, StringComparison.CurrentCultureIgnoreCase))
                            {
                                object val = regHelper.ReadRegistryKey(HKeyNames.HKEY_LOCAL_MACHINE, 
                                                                subhidclassSubkey, driverversionkeyname);
                                if (null != val)
                                {
                                    string driverversion = val.ToString();
                                    // The first matching device whose version is old or equal
                                    // decides the result and ends the scan. Newer versions let the
                                    // scan go on to later subkeys.
                                    if (IsOldWintabVersion(driverversion))
                                    {
                                        IsOldWintabInstalled = true;
                                        break;
                                    }
                                }
                            }
                        }

                    }

                }
            }
            catch (Exception ex)
            {
            }

            // An exception during the scan is swallowed and the result is false, because the flag
            // is set only immediately before the loop exits.
            return IsOldWintabInstalled;
        }

        /// <summary>
        /// Compare the driver version to the old wintab file version.
        /// </summary>
        /// <param name="version">Driver version to be compared with the old wintab version.</param>
        /// <returns>true when the driver version is older than or equal to the old wintab version,otherwise false .</returns>
        bool IsOldWintabVersion(string version)
        {
            return CompareDriverVersions(version, oldwacomdriverversion);
        }

        /// <summary>
        /// Compare the old version (or the past version) of the driver with the new version (or the present version).
        /// </summary>
        /// <param name="first">Driver version in the machine</param>
        /// <param name="second">Old wintab file version</param>
        /// <returns>true if driver installed is the older or the same version, otherwise false!</returns>
        bool CompareDriverVersions(string first, string second)
        {
            bool bIsFirstDriverLessthanSecond = false;
            //
            //  we expect driver version with 4 levels ( eg: 3.3.3.3)
            //
            char[] delimDriver = { '.' };
            try
            {
                // Both versions need at least four dot-separated parts or the result is false.
                // Parts after the fourth are ignored, so "3.4.0.3.9" compares as 3.4.0.3.
                string[] strdriverfirst = first.Split(delimDriver);
                string[] strdriversecond = second.Split(delimDriver);
                if ((strdriverfirst.Length < 4) || (strdriversecond.Length < 4))
                    return false;

                int[] intFirst, intSecond;
                if ((strdriverfirst.Length >= 4) && (strdriversecond.Length >= 4))
                {
                    intFirst = new int[4];
                    intSecond = new int[4];

                    // Convert.ToInt32 throws on empty, non-numeric or out-of-range parts such as
                    // "3.4.a.3", and the catch turns that into false.
                    intFirst[0] = Convert.ToInt32(strdriverfirst[0]);
                    intFirst[1] = Convert.ToInt32(strdriverfirst[1]);
                    intFirst[2] = Convert.ToInt32(strdriverfirst[2]);
                    intFirst[3] = Convert.ToInt32(strdriverfirst[3]);

                    intSecond[0] = Convert.ToInt32(strdriversecond[0]);
                    intSecond[1] = Convert.ToInt32(strdriversecond[1]);
                    intSecond[2] = Convert.ToInt32(strdriversecond[2]);
                    intSecond[3] = Convert.ToInt32(strdriversecond[3]);

                    if (intFirst[0] < intSecond[0])
                        bIsFirstDriverLessthanSecond = true;
                    if (intFirst[0] == intSecond[0] &&
                        intFirst[1] < intSecond[1])
                        bIsFirstDriverLessthanSecond = true;
                    if (intFirst[0] == intSecond[0] &&
                        intFirst[1] == intSecond[1] &&
                        intFirst[2] < intSecond[2])
                        bIsFirstDriverLessthanSecond = true;
                    if (intFirst[0] == intSecond[0] &&
                        intFirst[1] == intSecond[1] &&
                        intFirst[2] == intSecond[2] &&
                        intFirst[3] < intSecond[3])
                        bIsFirstDriverLessthanSecond = true;
                    if (intFirst[0] == intSecond[0] &&
                        intFirst[1] == intSecond[1] &&
                        intFirst[2] == intSecond[2] &&
                        intFirst[3] == intSecond[3])
                        bIsFirstDriverLessthanSecond = true;
                }
            }
            catch (Exception ex)
            {
                bIsFirstDriverLessthanSecond = false;
            }
            return (bIsFirstDriverLessthanSecond);
        }
    }
}
