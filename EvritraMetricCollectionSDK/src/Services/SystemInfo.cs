/*
 * Gathers machine identity for metrics, namely model, serial, brand, subbrand and family, along
 * with an OS label, the language code and the region code. The constructor first tries the
 * registry cache. If any of the five identity values is missing there, it loads the raw SMBIOS
 * table through a native call, falls back to WMI, and walks the table's structures to fill the
 * gaps. Brand comes from registry fallbacks instead. The results can be cached back to the
 * registry. Every failure in the constructor is swallowed, so any identity property may stay null.
 */
namespace Evritra.MetricCollectionSDK.Services
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Management;

    internal sealed class SystemInfo
    {
        private const Byte NULL = 0;
        /// <summary>
        /// Holds the raw table bytes, which GetString and GetLengthOfStructure index into relative
        /// to each structure's start offset.
        /// </summary>
        private byte[] raw;

        internal string modelNumber { get; private set; }
        internal string serialNumber { get; private set; }
        internal string brand { get; private set; }
        internal string family { get; private set; }
        internal string subbrand { get; private set; }
        internal string os { get; private set; }
        internal string locale { get; private set; }
        internal string country { get; private set; }

        internal SystemInfo(bool SaveInRegistry)
        {
            raw = null;
            modelNumber = null;
            serialNumber = null;
            brand = null;
            subbrand = null;
            family = null;
            // Region and language are set before the try block, so they are filled even when the
            // hardware lookup fails.
            country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            locale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			// For example, version 10.0 gives "Win9.OrNewer", 6.2 gives "Win8", 6.3 gives
			// "Win8.1", 6.4 gives "Win8.OrNewer", and 6.1 gives "WinUnsupported".
			if (6 < Environment.OSVersion.Version.Major)
            {
                os = "Win9.OrNewer";
            }
            else if ((6 == Environment.OSVersion.Version.Major) && (2 <= Environment.OSVersion.Version.Minor))
            {
                if (2 == Environment.OSVersion.Version.Minor)
                {
                    os = "Win8";
                }
                else if (3 == Environment.OSVersion.Version.Minor)
                {
                    os = "Win8.1";
                }
                else
                {
                    os = "Win8.OrNewer";
                }
            }
            else
            {
                os = "WinUnsupported";
            }

            try
            {
                // This returns true only when all five values were cached. On a partial cache, the
                // values that were read are kept, because later steps fill a field only while it
                // is still null.
                if (!ReadInfoFromRegistry())
                {
                    raw = SafeNativeMethods.ReadSMBiosTable();

                    if (null == raw || 0 == raw.Length)
                    {
                        GetSMBiosTableFromWMI();
                    }

                    ParseSMBiosTable();

                    // Subbrand takes the first space-separated word of family, so a family of
                    // "Alpha Beta 3" gives "Alpha".
                    if (subbrand == null && family != null)
                        subbrand = family.Split(' ')[0];

                    // Table parsing never sets brand, so it comes only from the cache or from
                    // these two BrandName locations, the second under Wow6432Node.
                    if (brand == null)
                    {
                        brand = RegistryAccess.ReadStringValueFromRegistry(
                            "BrandName", RegistryConstants.RegistryPathEvritra + "\\" + "MachineInfo", true, true);

						if (brand == null)
                            brand = RegistryAccess.ReadStringValueFromRegistry(
								"BrandName", "SOFTWARE\\Wow6432Node" + "\\" + "Evritra" + "\\" + "MachineInfo", true, true);
                    }

                    if (SaveInRegistry)
                    {
                        // This runs even when some values are still null, and it writes whatever
                        // was found.
                        SaveInfoToRegistry();
                    }
                }
            }
            catch
            {
            }
        }

        private bool SaveInfoToRegistry()
        {
            string[] valueLabels = { RegistryConstants.RegistryKeyModel,
                                     RegistryConstants.RegistryKeyBrand,
                                     RegistryConstants.RegistryKeySubBrand,
                                     RegistryConstants.RegistryKeyFamily,
                                     RegistryConstants.RegistryKeySerial };

            string[] values = { modelNumber, brand, subbrand, family, serialNumber };

            return RegistryAccess.SetStringValuesInRegistry(valueLabels, values,
                                                            RegistryConstants.RegistryPathSysInfo, true);
        }

        private bool ReadInfoFromRegistry()
        {
            string[] values;
            string[] valueLabels = { RegistryConstants.RegistryKeyModel,
                                     RegistryConstants.RegistryKeyBrand,
                                     RegistryConstants.RegistryKeySubBrand,
                                     RegistryConstants.RegistryKeyFamily,
                                     RegistryConstants.RegistryKeySerial };

            values = RegistryAccess.ReadStringValuesFromRegistry(valueLabels,
                                                                 RegistryConstants.RegistryPathSysInfo, true, false);
            // The length checks let a shorter array fill only the leading fields, and the index
            // order must match valueLabels and SaveInfoToRegistry.
            if (values != null)
            {
                if (0 < values.Length)
                {
                    modelNumber = values[0];
                }
                if (1 < values.Length)
                {
                    brand = values[1];
                }
                if (2 < values.Length)
                {
                    subbrand = values[2];
                }
                if (3 < values.Length)
                {
                    family = values[3];
                }
                if (4 < values.Length)
                {
                    serialNumber = values[4];
                }
            }

            return ((null != modelNumber) && (null != brand)
                    && (null != subbrand) && (null != family)
                    && (null != serialNumber));
        }

        private void ParseSMBiosTable()
        {
            byte brandType = 0;
            byte enclosureType = 0;
            String serialNumberFromSystemInfo = null;
            String serialNumberFromBiosInfo = null;

            if (null != raw && (0 < raw.Length))
            {
                int structuresFound = 0;
                int i;
                // Each pass jumps by the structure's full length, including its string area. The
                // loop ends at the buffer end or once three structures of types 0, 1 or 2 have
                // been counted, with repeats counted too.
                for (i = 0; i < raw.Length;)
                {
                    if (0 == raw[i])
                    {
                        // Offset 16 may lie past the buffer, and that error is caught here so the
                        // earlier values are kept. Index errors in the type 1 and 2 branches are
                        // not caught here and reach the constructor's catch.
                        try
                        {
                            // The byte is split into its low 3 bits and its upper 5 bits. For
                            // example, 0x13 gives brandType 3 and enclosureType 2, which is
                            // exactly the pair IsIdeaPad accepts.
                            brandType = (byte)(raw[i + 16] & 0x07);
                            enclosureType = (byte)((raw[i + 16] & 0xF8) >> 3);
                        }
                        catch
                        {
                        }
                        if (3 <= ++structuresFound)
                        {
                            break;
                        }
                    }
                    else if (1 == raw[i])
                    {
                        if (null == modelNumber)
                        {
                            modelNumber = GetString(raw[i + 5], i);
                        }
                        // The serial candidate is taken from every type 1 structure, even when a
                        // serial was already cached, and it is used only if serialNumber is still
                        // null.
                        serialNumberFromSystemInfo = GetString(raw[i + 7], i);
                        if (null == family)
                        {
                            family = GetString(raw[i + 6], i);
                            // When the string index at offset 6 yields nothing, the string index
                            // stored at offset 26 is tried.
                            if (null == family || 0 == family.Length)
                            {
                                family = GetString(raw[i + 26], i);
                            }
                        }
                        if (3 <= ++structuresFound)
                        {
                            break;
                        }
                    }
                    else if (2 == raw[i])
                    {
                        serialNumberFromBiosInfo = GetString(raw[i + 7], i);
                        if (3 <= ++structuresFound)
                        {
                            break;
                        }
                    }

                    i += GetLengthOfStructure(i);
                }

                // The type 2 serial is chosen only when the bit pair read from the type 0
                // structure matches IsIdeaPad; otherwise the type 1 serial is used.
                if (null == serialNumber)
                {
                    if (IsIdeaPad(brandType, enclosureType))
                    {
                        serialNumber = serialNumberFromBiosInfo;
                    }
                    else
                    {
                        serialNumber = serialNumberFromSystemInfo;
                    }
                }
            }
        }

        private bool IsIdeaPad(byte brandType, byte enclosureType)
        {
            return (brandType == 0x3) && (enclosureType == 0x02);
        }

        /// <summary>
        /// Returns the formatted length plus the string area up to and including its double zero
        /// terminator. For example, a 24-byte formatted part followed by "AB\0\0" returns 28, and
        /// one with no strings, just "\0\0", returns 26.
        /// </summary>
        private int GetLengthOfStructure(int p)
        {
            int len = raw[p + 1];
            while (0 != raw[p + len] || 0 != raw[p + len + 1])
            {
                ++len;
            }
            return (len + 2);
        }

        /// <summary>
        /// The string index is 1-based and points into the null-terminated strings after the
        /// formatted part. With strings "AB\0CD\0\0", index 2 skips "AB\0" and returns "CD". Index
        /// 0, an empty string area or an empty result gives null.
        /// </summary>
        private string GetString(int strNum, int p)
        {
            int strCount = 1;
            p += raw[p + 1];
            if (strNum == 0 || (raw[p] == 0))
            {
                return null;
            }

            while (strCount != strNum)
            {
                while (raw[p] != 0)
                    ++p;
                ++p;
                ++strCount;
            }

            int len = 0;
            while (0 != raw[p + len])
            {
                ++len;
            }
            if (len != 0)
            {
                return Encoding.ASCII.GetString(raw, p, len);
            }
            return null;
        }

        /// <summary>
        /// Takes the SMBiosData byte array of the first result from root\WMI into raw, and returns
        /// true when it is non-empty.
        /// </summary>
        private bool GetSMBiosTableFromWMI()
        {
            bool ret = false;

            string scope = "root\\WMI";
            // The searcher and the Get call sit outside the try block, so an exception thrown
            // there skips the finally and reaches the constructor's catch.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, "SELECT SMBiosData FROM MSSMBios_RawSMBiosTables");
            ManagementObjectCollection MOC = searcher.Get();

            try
            {
                if (null != MOC)
                {
                    foreach (ManagementObject MO in MOC)
                    {
                        raw = (byte[])(MO["SMBiosData"]);
                        break;
                    }
                }

                if ((raw != null) && (0 < raw.Length))
                {
                    ret = true;
                }
            }
            catch
            {
            }
            finally
            {
                if (null != MOC)
                {
                    MOC.Dispose();
                }
                searcher.Dispose();
            }
            return ret;
        }
    }//SystemInfo
}//Evritra.MetricCollectionSDK.Services
