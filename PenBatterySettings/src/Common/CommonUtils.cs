/*
 * Resolves the data folder of the logged-on user and reads and writes the pen battery notification
 * switch in the registry. The constructor loads app.config settings, which supply the package
 * folder name; SetIsCaltetixMachineVar must be called before CreateUserFolderPath so the right
 * AppData subfolder is chosen. The user name comes from WMI's Win32_ComputerSystem, not from the
 * process identity. Registry reads prefer HKCU and fall back to HKLM, writes go to HKCU only, and
 * failures are swallowed and returned as defaults.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Specialized;
using System.Management;


namespace PenBatterySettings.Common
{
    /// <summary>
    /// Registry and per-user folder helpers; the Caltetix flag must be set by the caller after
    /// construction.
    /// </summary>
    public class CommonUtils
    {
        /// <summary>
        /// Defaults to false, so without a call to SetIsCaltetixMachineVar the Evritra AppData
        /// folder is used.
        /// </summary>
        private bool IsCaltetixMachine;
        /// <summary>
        /// Stays null if reading the configuration throws; GetPackageFolderName then returns an
        /// empty name and no user folder is built.
        /// </summary>
        private NameValueCollection appSettings;
        /// <summary>
        /// Empty until CreateUserFolderPath gets both a user and a package name.
        /// </summary>
        private string userFolderPath;
        public string UserFolderPath
        {
            get { return userFolderPath; }
            set { userFolderPath = value; }
        }

        /// <summary>
        /// Machine-wide data folders, e.g. C:\ProgramData\Evritra\Active-Pen-Low-Battery-Notifier
        /// when CommonApplicationData is C:\ProgramData.
        /// </summary>
        public static string m_programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\Active-Pen-Low-Battery-Notifier";
        public static string m_programDataDirCALTETIX = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\NEC\Active-Stylus-Pen-Battery-Notifier";
        public static string m_usageLogFileNameSuffix = "_UsageLog.csv";
        public static string m_dirPathSeparator = @"\";


        //Evritra local folder
        private const string cStrAppDataFolderPath = @"\AppData\Local\Evritra\";
        private const string cStrAppDataFolderPathCALTETIX = @"\AppData\Local\CALTETIX\";
        private const string cStrLocalStateFolder = @"\LocalState\";


        private string m_strLEPackageName = string.Empty;
        private string m_strResponseFileName = string.Empty;
        private string m_strSvcVersionFileName = string.Empty;
        private string m_strRequestFileName = string.Empty;
        private string m_strOpenSectionFileName = string.Empty;
        private string m_sServiceWatchPath = string.Empty;
        private string m_strPenBattLvlFileName = string.Empty;
        private RegistryHelper regHlpr = new RegistryHelper();

        public CommonUtils()
        {
            ReadAppSettings();
        }
        public void SetIsCaltetixMachineVar(bool isCaltetixMachine)
        {
            IsCaltetixMachine = isCaltetixMachine;
        }
        private void ReadAppSettings()
        {
            try
            {
                var appSettingsReader = new AppSettingsReader();
                appSettings = ConfigurationManager.AppSettings;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Unable to read AppSettings from App config file" + ex.ToString());
            }
        }
        public void CreateUserFolderPath()
        {
            // Any exception, including denied access while creating the folder, is swallowed, so
            // callers get no error signal from this method.
            try
            {

                string strUserName = string.Empty;
                string packageDataFolderName = IsCaltetixMachine ? cStrAppDataFolderPathCALTETIX : cStrAppDataFolderPath;

                strUserName = GetUserName();

                // An empty name, from a WMI failure or no interactive user, leaves UserFolderPath
                // unchanged and creates nothing.
                if (!string.IsNullOrEmpty(strUserName))
                {
                    m_strLEPackageName = GetPackageFolderName();

                    if (!string.IsNullOrEmpty(m_strLEPackageName))
                    {
                        string userFolderPath = string.Empty;

                        // Construct the folder path
                        userFolderPath = GetBaseFolder() + strUserName + packageDataFolderName + m_strLEPackageName;
                        // The property is set before the directory is created, so it can hold a
                        // path even when creation then fails.
                        UserFolderPath = userFolderPath;

                        // Check if the folder already exists
                        if (!Directory.Exists(userFolderPath))
                        {
                            // Create the folder if it doesn't exist
                            Directory.CreateDirectory(userFolderPath);

                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private string GetBaseFolder()
        {
           // If SystemDrive is unset, the null concatenates as empty and the result is just
           // \Users\.
           return Environment.GetEnvironmentVariable("SystemDrive") + @"\Users\";
        }
            private string GetUserName()
        {
            string strUserName = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "Select * from Win32_ComputerSystem");
                ManagementObjectCollection collection = searcher.Get();
                foreach (ManagementObject obj in collection)
                {
                    if (obj["UserName"] != null)
                    {
                        strUserName = obj["UserName"].ToString();
                        break;
                    }
                }
                collection.Dispose();
                searcher.Dispose();

                var loc = strUserName.LastIndexOf('\\') + 1;
                strUserName = strUserName.Substring(loc);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError(ex.ToString());
            }
            return strUserName;
        }
        private string GetPackageFolderName()
        {
            string pkgFolder = string.Empty;
            if (appSettings != null)
            {
                // Returns null when the key is absent from the config; the caller checks with
                // IsNullOrEmpty, so null and empty behave alike.
                pkgFolder = appSettings["PenAppDataFolder"];
            }
            return pkgFolder;
        }

        /// <summary>
        /// Reads AllowAllBatteryLevelMsg for the pen type; any exception yields false, e.g. the
        /// text True gives true, while 1 makes Convert.ToBoolean throw a FormatException, so the
        /// result is false.
        /// </summary>
        public bool IsAllLevelMsgDisplayAllowed(int PenType)
        {
            bool bRet = false;
            object readval = null;
            string RegKeyPath = GetRegistryPath(PenType);
            var RegKeyName = CommonConstants.RegKeyAllowAllBattMsg;
            try
            {
                // If the HKCU subkey exists but its value cannot be read or parsed, HKLM is not
                // consulted; the exception lands in the catch and false is returned.
                if (regHlpr.IsRegSubKeyValid((int)RegistryHelper.RootRegOption.CurrentUser, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey(
                                        (int)RegistryHelper.RootRegOption.CurrentUser,
                                        RegKeyPath,
                                        RegKeyName);
                    bRet = Convert.ToBoolean(readval.ToString());
                    DebugLog.Instance.OutputDbgString("IsAllLevelMsgDisplayAllowed() ==> readval = " + readval.ToString() + " bRet = " + (Convert.ToBoolean(readval.ToString())));
                }
                else if (regHlpr.IsRegSubKeyValid((int)RegistryHelper.RootRegOption.LocalMachine, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey(
                                        (int)RegistryHelper.RootRegOption.LocalMachine,
                                        RegKeyPath,
                                        RegKeyName);
                    bRet = Convert.ToBoolean(readval.ToString());
                    DebugLog.Instance.OutputDbgString("IsAllLevelMsgDisplayAllowed() ==> readval = " + readval.ToString() + " bRet = " + (Convert.ToBoolean(readval.ToString())));
                }
            }
            catch (Exception)
            { }
            return bRet;
        }

        /// <summary>
        /// Writes the same switch under both pen subkeys, so one setting covers MCU-AAAA and
        /// SuperCap pens; in HKCU it is read ahead of any HKLM value.
        /// </summary>
        public void SetLowBatteryNotificationRegistry(bool enabled)
        {
            var RegKeyPath = GetRegistryPath((int)RegistryHelper.PenType.ASIC_AAAA_Pen);
            var RegKeyName = CommonConstants.RegKeyAllowAllBattMsg;
            SetLowBatteryNotificationRegistryValues(enabled, RegKeyPath, RegKeyName);

            RegKeyPath = GetRegistryPath((int)RegistryHelper.PenType.Super_Cap_Pen);
            RegKeyName = CommonConstants.RegKeyAllowAllBattMsg;
            SetLowBatteryNotificationRegistryValues(enabled, RegKeyPath, RegKeyName);
        }
        /// <summary>
        /// Stores the flag as the text True or False, which Convert.ToBoolean reads back; a false
        /// return from the helper is only logged.
        /// </summary>
        private void SetLowBatteryNotificationRegistryValues(bool enabled, string RegKeyPath, string RegKeyName)
        {
            bool bret = false;
            try
            {
                bret = regHlpr.WriteRegistryKey(
                    (int)RegistryHelper.RootRegOption.CurrentUser,
                    RegKeyPath,
                    RegKeyName,
                    Convert.ToString(enabled));
                if (!bret)
                {
                    DebugLog.Instance.OutputDbgString("SetLowBatteryNotificationRegistryValues() Failed for  ==> RegKeyName = " + RegKeyName);
                }
            }
            catch (Exception)
            { }

        }
        /// <summary>
        /// Super_Cap_Pen gives SOFTWARE\Evritra\LowBatteryNotifier\SuperCap, ASIC_AAAA_Pen gives
        /// the MCU-AAAA subkey, and any other value gives an empty string.
        /// </summary>
        private string GetRegistryPath(int PenType)
        {
            switch (PenType)
            {
                case (int)RegistryHelper.PenType.Super_Cap_Pen:
                    return CommonConstants.RegSubKeyRootPath + "\\" + CommonConstants.RegSubKeySuperCap;
                case (int)RegistryHelper.PenType.ASIC_AAAA_Pen:
                    return CommonConstants.RegSubKeyRootPath + "\\" + CommonConstants.RegSubKeyMCUAAAA;

            }
            return string.Empty;

        }
        /// <summary>
        /// Reads PBN_Version from HKLM only, directly under the root subkey; returns empty when the
        /// subkey is absent or the read throws.
        /// </summary>
        public string GetPBNAppVersion()
        {
            string val = string.Empty;
            object readval = null;
            var RegKeyPath = CommonConstants.RegSubKeyRootPath;
            var RegKeyName = CommonConstants.RegKeyPBNAppVersion;
            try
            {
                if (regHlpr.IsRegSubKeyValid((int)RegistryHelper.RootRegOption.LocalMachine, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey(
                                        (int)RegistryHelper.RootRegOption.LocalMachine,
                                        RegKeyPath,
                                        RegKeyName);
                    val = readval.ToString();
                }
            }
            catch (Exception)
            { }
            return val;
        }
    }
}
