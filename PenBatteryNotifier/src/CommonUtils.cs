/*
 * Keeps the notifier's saved state and settings in one place. It reads interval and flag values
 * from the application config. It stores per-pen notify times and two logging timestamps in one
 * XML response file, and per-pen battery levels in a second XML file, both under the logged-on
 * user's local app-data folder. It also reads and writes allow-flags in the registry. Every file
 * read or write first rebuilds both file paths from the WMI user name and the PenAppDataFolder
 * setting, so SetIsCaltetixMachineVar must run before the first file access for the other folder
 * to be used. Writers read the whole response file, build a new AppResponse that carries over the
 * kept parts, change one part and rewrite the file in full.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;

namespace PenBatteryNotifier
{
    /// <summary>
    /// The parse and get methods share instance fields, and this class puts no locking around them.
    /// Two threads calling, for example, GetLastUserNotifyTime at once can overwrite each other's
    /// parsed values before either returns.
    /// </summary>
    public class CommonUtils
    {
        /// <summary>
        /// Name of the XML file that holds the notify records and both logging timestamps.
        /// ResetFileWatcherPathIfMetroExists joins it onto the user folder.
        /// </summary>
        const string cStrResponseFileName = "AppResponse.xml";
        /// <summary>
        /// Name of the XML file that holds one battery-level record per pen. It is joined onto the
        /// same user folder as the response file.
        /// </summary>
        const string cStrPenBatteryLevelRecordsFileName = "PenBatteryLevelRecords.xml";
        const string cStrVersionInfoFileName = "SelnotraHotSpotSvcVersion.xml";
        const string cStrRequestFileName = "SelnotraHotSpotSvcRequest.xml";
        const string cStrOpenSectionFileName = "OpenSection.xml";
        /// <summary>
        /// Starts and ends with a backslash, so it can be placed directly between the user name and
        /// the PenAppDataFolder setting when the folder path is built.
        /// </summary>
        const string cStrAppDataFolderPath = "\\AppData\\Local\\Evritra\\";
        /// <summary>
        /// Used in place of cStrAppDataFolderPath when SetIsCaltetixMachineVar has set
        /// IsCaltetixMachine to true. It has the same backslash layout.
        /// </summary>
        const string cStrAppDataFolderPathCALTETIX = "\\AppData\\Local\\CALTETIX\\";
        const string cStrLocalStateFolder = "\\LocalState\\";

        string m_strLEPackageName = string.Empty;
        string m_strResponseFileName = string.Empty;
        string m_strSvcVersionFileName = string.Empty;
        string m_strRequestFileName = string.Empty;
        string m_strOpenSectionFileName = string.Empty;
        string m_sServiceWatchPath = string.Empty;
        string m_strPenBattLvlFileName = string.Empty;
        object m_object = new object();
        /// <summary>
        /// Set once by the constructor. It stays null if reading the config throws, and every
        /// reader below checks for null and falls back to its own default.
        /// </summary>
        System.Collections.Specialized.NameValueCollection appSettings;

        // Intervals
        DateTime LastUserNotifyTime = DateTime.Now;
        /// <summary>
        /// Stays 0 until ParseLastUserNotifyTime runs. GetLastUserNotifyTimeTicks therefore returns
        /// 0 if GetLastUserNotifyTime has not been called yet.
        /// </summary>
        long LastUserNotifyTimeTicks;
        DateTime LastBatteryStatusLogTime = DateTime.Now;
        long LastBatteryStatusLogTimeTicks;
        DateTime LastLocalBatteryStatusLogTime = DateTime.Now;
        long LastLocalBatteryStatusLogTimeTicks;
        /// <summary>
        /// Default of 1440 minutes, used until ReadAndParseUserNotifyInterval runs. That method
        /// resets it to 1440 before it reads the config.
        /// </summary>
        int UserNotifyIntervalMinutes = 1440;
        /// <summary>
        /// The field starts at 180, but ReadAndParseSCapPenUserNotifyInterval first resets it to
        /// 1440. It falls back to 180 only when the value is too large or cannot be parsed.
        /// </summary>
        int SCapPenUserNotifyIntervalMinutes = 180;
        /// <summary>
        /// Shared by both log switches. Each GetMetricsLogsInterval call overwrites it with the
        /// interval for the switch asked for.
        /// </summary>
        int MetricsLogIntervalMinutes = 1440;
        int BatteryStatusLogIntervalMinutes = 1440;
        readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        AppResponse readAppResponseXml;
        RegistryHelper regHlpr = new RegistryHelper();

        bool IsCaltetixMachine = false;
        /// <summary>
        /// Its members are 0 and 1, the ints that GetMetricsLogsInterval and
        /// ParseMetricsLogInterval expect. Any other int reads no config key and leaves the 1440
        /// default.
        /// </summary>
        public enum readSwitch { LocalLogSwitch, MetricsLogSwitch}
        /// <summary>
        /// Gives the same two ints as readSwitch under other names, so a LogAccessType cast to int
        /// selects the same config key.
        /// </summary>
        public enum LogAccessType { LOCAL = readSwitch.LocalLogSwitch, METRICS = readSwitch.MetricsLogSwitch }
        /// <summary>
        /// The pen types of ActivePenDeviceTypes.
        /// </summary>
        public enum DeviceType { MCU_AAAA = ActivePenDeviceTypes.DEVICE_TYPE_MCU_AAAA, MCU_HID = ActivePenDeviceTypes.DEVICE_TYPE_ASIC_AAAA, SCAP = ActivePenDeviceTypes.DEVICE_TYPE_SUPERCAP_AAAA }
        /// <summary>
        /// Members take the default values 0 through 5, in the order they are written.
        /// </summary>
        public enum BatteryLevels { LEVEL0, LEVEL1, LEVEL2, LEVEL3, LEVEL4, LEVEL5 }
        /// <summary>
        /// Built once when the type loads, from the all-users application data folder plus a fixed
        /// subfolder. It is not affected by IsCaltetixMachine.
        /// </summary>
        public static string m_programDataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\Active-Pen-Low-Battery-Notifier";
        /// <summary>
        /// The matching all-users path for IsCaltetixMachine machines. Like m_programDataDir, it is
        /// fixed when the type loads.
        /// </summary>
        public static string m_programDataDirCALTETIX = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\CALTETIX\\Active-Stylus-Pen-Battery-Notifier";
        /// <summary>
        /// Suffix for usage-log CSV file names. It is public and static, so callers can append it
        /// to a name of their own.
        /// </summary>
        public static string m_usageLogFileNameSuffix = "_UsageLog.csv";
        public static string m_dirPathSeparator = "\\";

        string userFolderPath;
        /// <summary>
        /// Written by CreateUserFolderPath and by ResetFileWatcherPathIfMetroExists whenever both
        /// the user name and the package folder are known. Until then it is null.
        /// </summary>
        public string UserFolderPath
        {
            get { return userFolderPath; }
            set { userFolderPath = value; }
        }

        /// <summary>
        /// Config is read once, here. Later edits to the config file are not seen by this instance,
        /// because appSettings keeps the collection obtained at construction.
        /// </summary>
        public CommonUtils()
        {
            ReadAppSettings();
        }

        /// <summary>
        /// Only changes which folder fragment later path builds use. Paths already built are
        /// replaced on the next file access, because every read and write recomputes them.
        /// </summary>
        public void SetIsCaltetixMachineVar(bool isCaltetixMachine)
        {
            IsCaltetixMachine = isCaltetixMachine;
        }

        /// <summary>
        /// Returns the account name without its domain part. If WMI reports no logged-on user, or
        /// the query throws, the result is an empty string, and the path builders then leave the
        /// file names as they were.
        /// </summary>
        private string GetUserName()
        {
            string userName = string.Empty;
            try
            {
                // Win32_ComputerSystem reports the interactively logged-on user as DOMAIN\name.
                // This can differ from the account the process runs under.
                System.Management.ManagementObjectSearcher query = new System.Management.ManagementObjectSearcher("root\\cimv2",
                                                                 "Select * from Win32_ComputerSystem");

                System.Management.ManagementObjectCollection queryCollection = query.Get();

                foreach (System.Management.ManagementObject mo in queryCollection)
                {
                    // Only the first instance with a non-null UserName is used; the loop then
                    // breaks.
                    if (mo["UserName"] != null)
                    {
                        userName = mo["UserName"].ToString();
                        break;
                    }
                }
                queryCollection.Dispose();
                query.Dispose();

                // splitting domain\\username to username
                int x = userName.LastIndexOf('\\') + 1;
                // Takes everything after the last backslash. "DOMAIN\name" gives LastIndexOf 6 and
                // x = 7, so "name" is returned. With no backslash, x is -1 + 1 = 0 and the whole
                // string is kept.
                userName = userName.Substring(x);
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }

            return userName;
        }

        /// <summary>
        /// On failure the error is logged and appSettings stays null, which moves every config
        /// reader onto its default.
        /// </summary>
        private void ReadAppSettings()
        {
            try
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                appSettings = ConfigurationManager.AppSettings;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Unable to read AppSettings from App config file" + ex.ToString());
            }
        }

        /// <summary>
        /// Returns null when the config has no PenAppDataFolder key, because a NameValueCollection
        /// gives null for a missing key. Both path builders treat null as empty and then build no
        /// path.
        /// </summary>
        private string GetPackageFolderName()
        {
            string strPackageFolderName = string.Empty;
            if (appSettings != null)
            {
                strPackageFolderName = appSettings["PenAppDataFolder"];
            }

            return strPackageFolderName;
        }

        /// <summary>
        /// readIndex is the config key name. A missing key gives null, which
        /// ParseMetricsLogInterval treats like an empty value.
        /// </summary>
        private string ReadMetricsLogInterval(string readIndex)
        {
            string MetricsLogInterval = string.Empty;

            try
            {
                if (appSettings != null)
                {
                    MetricsLogInterval = appSettings[readIndex];
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }

            return MetricsLogInterval;
        }

        /// <summary>
        /// Only a null appSettings or a conversion failure gives 1. A missing key gives 0, because
        /// Convert.ToInt32 of a null string returns 0. A value such as "abc" throws
        /// FormatException, is logged, and gives 1.
        /// </summary>
        public int ReadDemoInterval()
        {
            string demoReadInterval = string.Empty;
            Int32 DemoLogInterval;

            try
            {
                if (appSettings != null)
                {
                    demoReadInterval = appSettings["DemoReadInterval"];
                    // Any value outside the Int32 range throws OverflowException and also ends in
                    // the catch, which returns 1.
                    DemoLogInterval = Convert.ToInt32(demoReadInterval);
                }
                else
                {
                    DemoLogInterval = 1;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                DemoLogInterval = 1;
            }

            return DemoLogInterval;
        }

        /// <summary>
        /// Returns the raw string, not a bool. A missing key gives null, a null appSettings gives
        /// an empty string, and only an exception gives "False". Callers must handle all three.
        /// </summary>
        public string ReadMetricsLoggingFlag()
        {
            string flag = string.Empty;

            try
            {
                if (appSettings != null)
                {
                    flag = appSettings["MetricsLoggingEnabled"];
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                flag = "False";
            }

            return flag;
        }

        /// <summary>
        /// Same shape as ReadMetricsLoggingFlag, but an exception gives "True" here. A missing key
        /// still gives null and a null appSettings gives an empty string.
        /// </summary>
        public string ReadLocalLoggingFlag()
        {
            string flag = string.Empty;

            try
            {
                if (appSettings != null)
                {
                    flag = appSettings["LocalLoggingEnabled"];
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                flag = "True";
            }

            return flag;
        }

        /// <summary>
        /// A missing key gives null, a null appSettings gives an empty string, and an exception
        /// gives "False".
        /// </summary>
        public string ReadDemoFlag()
        {
            string flag = string.Empty;

            try
            {
                if (appSettings != null)
                {
                    flag = appSettings["DemoFlag"];
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                flag = "False";
            }

            return flag;
        }

        /// <summary>
        /// Returns the SCAPPenUserNotifyInterval string unparsed, or an empty string or null when
        /// no value is available. ReadAndParseSCapPenUserNotifyInterval converts and clamps it.
        /// </summary>
        private string ReadScapPenUserNotifyInterval()
        {
            string userNotificationInterval = string.Empty;

            try
            {
                if (appSettings != null)
                {
                    userNotificationInterval = appSettings["SCAPPenUserNotifyInterval"];
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }

            return userNotificationInterval;
        }

        /// <summary>
        /// Returns the UserNotifyInterval string unparsed. Parsing and the 4320-minute cap are done
        /// in ReadAndParseUserNotifyInterval.
        /// </summary>
        private string ReadUserNotifyInterval()
        {
            string userNotificationInterval = string.Empty;
            
            try
            {
                if (appSettings != null)
                {
                    userNotificationInterval = appSettings["UserNotifyInterval"];
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }

            return userNotificationInterval;
        }
        /// <summary>
        /// The config is read again on each call. configSwitch 0 reads LocalLogInterval and 1 reads
        /// MetricsLogInterval.
        /// </summary>
        public int GetMetricsLogsInterval(int configSwitch)
        {
            ParseMetricsLogInterval(configSwitch);
            return MetricsLogIntervalMinutes;
        }

        public int GetUserNotifyInterval()
        {
            // Any PenType other than DeviceType.MCU_AAAA and DeviceType.SCAP leaves the field at
            // its previous value.
            ParseUserNotifyInterval((int)DeviceType.MCU_AAAA);
            return UserNotifyIntervalMinutes;
        }

        /// <summary>
        /// The result is read fresh from the config on every call, through the SCAP branch of
        /// ParseUserNotifyInterval.
        /// </summary>
        public int GetSCapPenUserNotifyInterval()
        {
            ParseUserNotifyInterval((int)DeviceType.SCAP);
            return SCapPenUserNotifyIntervalMinutes;
        }

        /// <summary>
        /// The file is re-read on each call. A parse failure leaves the ticks from the previous
        /// call, because the catch in ParseLastLocalBatteryStatusLogTime sets only the DateTime
        /// field.
        /// </summary>
        public long GetLastLocalBatteryStatusLogTimeTicks()
        {
            ParseLastLocalBatteryStatusLogTime();
            return LastLocalBatteryStatusLogTimeTicks;
        }

        /// <summary>
        /// Does not re-read the file. It returns what the last GetLastBatteryStatusLogTime call
        /// parsed, or 0 before that call, so call that method first.
        /// </summary>
        public long GetLastBatteryStatusLogTimeTicks()
        {
            return LastBatteryStatusLogTimeTicks;
        }

        /// <summary>
        /// Returns the ticks stored by the last GetLastUserNotifyTime call, for whichever pen and
        /// level that call used.
        /// </summary>
        public long GetLastUserNotifyTimeTicks()
        {
            return LastUserNotifyTimeTicks;
        }

        /// <summary>
        /// The default is set before the try, so any path that reads no usable value ends at 1440.
        /// "60" gives 60, "5000" gives 1440 because it is over the 4320 cap, and "abc" gives 1440
        /// through the catch. Zero and negative numbers pass through unchanged.
        /// </summary>
        private void ParseMetricsLogInterval(int configSwitch)
        {
            string metricsLogInterval = null;
            MetricsLogIntervalMinutes = 1440; // 1 day
            try
            {
                switch (configSwitch)
                {
                    case (int)readSwitch.LocalLogSwitch:
                        metricsLogInterval = ReadMetricsLogInterval("LocalLogInterval");
                        break;
                    case (int)readSwitch.MetricsLogSwitch:
                        metricsLogInterval = ReadMetricsLogInterval("MetricsLogInterval");
                        break;
                }

                if (!string.IsNullOrEmpty(metricsLogInterval))
                {
                    MetricsLogIntervalMinutes = Convert.ToInt32(metricsLogInterval);

                    // don't support interval greater than 3 days
                    if (MetricsLogIntervalMinutes > 4320)
                        MetricsLogIntervalMinutes = 1440;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                MetricsLogIntervalMinutes = 1440; // 1 day
            }
        }

        /// <summary>
        /// Only the MCU_AAAA and SCAP values are handled. Any other value, including MCU_HID, reads
        /// nothing and changes no field.
        /// </summary>
        private void ParseUserNotifyInterval(int PenType)
        {
            switch(PenType)
            {
                case ((int)DeviceType.MCU_AAAA):
                    ReadAndParseUserNotifyInterval();
                    break;
                case ((int)DeviceType.SCAP):
                    ReadAndParseSCapPenUserNotifyInterval();
                    break;
            }            
        }

        private void ReadAndParseUserNotifyInterval()
        {
            string userNotifyInterval = null;
            // Reset before reading, so a missing or empty config value gives 1440 instead of a
            // value left from an earlier call. "4321" gives 1440; "4320" is kept.
            UserNotifyIntervalMinutes = 1440; // 1 day

            try
            {
                userNotifyInterval = ReadUserNotifyInterval();

                if (!string.IsNullOrEmpty(userNotifyInterval))
                {
                    UserNotifyIntervalMinutes = Convert.ToInt32(userNotifyInterval);

                    // don't support TESTING interval of greater than 72 hours
                    if (UserNotifyIntervalMinutes > 4320)
                        UserNotifyIntervalMinutes = 1440;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                UserNotifyIntervalMinutes = 1440; // 1 day
            }
        }

        private void ReadAndParseSCapPenUserNotifyInterval()
        {
            string userNotifyInterval = null;
            // A missing or empty value leaves 1440 here. Only an oversized or unparsable value
            // gives 180. "600" is over 480 and gives 180, "120" gives 120, and no key gives 1440.
            SCapPenUserNotifyIntervalMinutes = 1440; // 1 day

            try
            {
                userNotifyInterval = ReadScapPenUserNotifyInterval();

                if (!string.IsNullOrEmpty(userNotifyInterval))
                {
                    SCapPenUserNotifyIntervalMinutes = Convert.ToInt32(userNotifyInterval);

                    // don't support TESTING interval of greater than 8 hours
                    if (SCapPenUserNotifyIntervalMinutes > 480)
                        SCapPenUserNotifyIntervalMinutes = 180;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                SCapPenUserNotifyIntervalMinutes = 180; // 3 hours
            }
        }

        /// <summary>
        /// Fills the local log timestamp from the LocalBatteryLastLoggedTime element of the
        /// response file. GetLastLocalBatteryStatusLogTimeTicks returns the ticks field it sets.
        /// </summary>
        private void ParseLastLocalBatteryStatusLogTime()
        {
            string lastBatteryLogTime = null;

            try
            {
                lastBatteryLogTime = ReadLastLocalBatteryStatusLogTime();

                if (!string.IsNullOrEmpty(lastBatteryLogTime))
                {
                    // On this branch only the ticks field is updated;
                    // LastLocalBatteryStatusLogTime keeps its earlier value. The ticks are the
                    // DateTime.Now.Ticks string that the writers stored.
                    LastLocalBatteryStatusLogTimeTicks = Convert.ToInt64(lastBatteryLogTime);
                }
                else
                {
                    // Going back 1441 minutes puts the last log one minute further back than the
                    // 1440-minute default interval. A check of now minus last against that
                    // interval then finds it already due.
                    LastLocalBatteryStatusLogTime = DateTime.Now.AddMinutes(-1441);
                    LastLocalBatteryStatusLogTimeTicks = LastLocalBatteryStatusLogTime.Ticks;
                    BatteryStatusLogIntervalMinutes = 1440; // 1 day
                }
            }
            catch (Exception e)
            {
                // Only the DateTime field is set here; the ticks field keeps its previous value. A
                // stored value such as "abc" therefore leaves
                // GetLastLocalBatteryStatusLogTimeTicks returning the old number.
                ErrorLog.WriteError(e.ToString());
                LastLocalBatteryStatusLogTime = DateTime.Now;
            }
        }

        private void ParseLastBatteryStatusLogTime()
        {
            string lastBatteryLogTime = null;

            try
            {
                lastBatteryLogTime = ReadLastBatteryStatusLogTime();

                if (!string.IsNullOrEmpty(lastBatteryLogTime))
                {
                    // The string is the local DateTime.Now.Ticks saved by the writers. new
                    // DateTime on it gives a value with Unspecified kind, which compares directly
                    // with DateTime.Now.
                    LastBatteryStatusLogTimeTicks = Convert.ToInt64(lastBatteryLogTime);
                    LastBatteryStatusLogTime = new DateTime(LastBatteryStatusLogTimeTicks);
                }
                else
                {
                    // Ensures that logs are not missed.
                    LastBatteryStatusLogTime = DateTime.Now.AddMinutes(-1441);
                    LastBatteryStatusLogTimeTicks = LastBatteryStatusLogTime.Ticks;
                    // Also resets the shared log interval field to 1440 as a side effect of
                    // finding no stored time.
                    BatteryStatusLogIntervalMinutes = 1440; // 1 day
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                LastBatteryStatusLogTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Looks up the notify time for one pen id and level in the response file. When nothing is
        /// found, the fallback time is put one minute past a full day back.
        /// </summary>
        private void ParseLastUserNotifyTime(uint CurrentPenDeviceId, string level)
        {
            string lastuserNotifyTime = null;

            try
            {
                lastuserNotifyTime = ReadLastUserNotifyTime(CurrentPenDeviceId, level);

                if (!string.IsNullOrEmpty(lastuserNotifyTime))
                {
                    LastUserNotifyTimeTicks = Convert.ToInt64(lastuserNotifyTime);
                    LastUserNotifyTime = new DateTime(LastUserNotifyTimeTicks);
                }
                else
                {
                    // Ensures that logs are not missed.
                    LastUserNotifyTime = DateTime.Now.AddMinutes(-1441);
                    LastUserNotifyTimeTicks = LastUserNotifyTime.Ticks;
                    // A side effect on the shared field. A later GetUserNotifyInterval call
                    // re-reads the config and replaces it.
                    UserNotifyIntervalMinutes = 1440; // 1 day
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                // Sets only the DateTime field. LastUserNotifyTimeTicks keeps its previous value,
                // so GetLastUserNotifyTimeTicks and this result can then disagree.
                LastUserNotifyTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Parses the file on every call and returns the parsed time. It also refreshes the ticks
        /// that GetLastBatteryStatusLogTimeTicks returns.
        /// </summary>
        public DateTime GetLastBatteryStatusLogTime()
        {
            ParseLastBatteryStatusLogTime();
            return LastBatteryStatusLogTime;
        }

        /// <summary>
        /// level is matched without regard to case against the stored element levels. New elements
        /// are stored upper-cased, so "level1" and "LEVEL1" find the same entry.
        /// </summary>
        public DateTime GetLastUserNotifyTime(uint CurrentPenDeviceId, string level)
        {
            ParseLastUserNotifyTime(CurrentPenDeviceId, level);
            return LastUserNotifyTime;
        }

        /// <summary>
        /// Stamps LocalBatteryLastLoggedTime with the current ticks and keeps the other parts of
        /// the response file.
        /// </summary>
        public void SetLatestLocalBatteryLogTime(uint CurrentPenDeviceId, string level)
        {
            WriteLocalBatteryLogLastUpdateTime(CurrentPenDeviceId, level);
        }

        /// <summary>
        /// Stamps DailyBatteryStatusLastLoggedTime with the current ticks. The notify records and
        /// the local log time are carried over from the file.
        /// </summary>
        public void SetLatestBatteryLog(uint CurrentPenDeviceId, string level)
        {
            WriteBatteryStatusLogOnly(CurrentPenDeviceId, level);
        }

        /// <summary>
        /// Records that this pen was notified at this level now, marking the element notified, and
        /// leaves both log timestamps as read.
        /// </summary>
        public void SetLatestUserNotifyTime(uint CurrentPenDeviceId, string level)
        {
            WriteUserNotifyTimeOnly(CurrentPenDeviceId, level);
        }

        /// <summary>
        /// Updates the notify record and the daily battery status time together, in a single
        /// rewrite of the response file.
        /// </summary>
        public void SetBatteryLogAndUserNotifyTime(string latestBatteryLevel, uint CurrentPenDeviceId, string level)
        {
            WriteBatteryStatusAndUserNotifyTime(latestBatteryLevel, CurrentPenDeviceId, level);
        }

        /// <summary>
        /// Built from the SystemDrive environment variable, for example "C:" + "\Users\", giving
        /// C:\Users\. It is not read from the user's actual profile location.
        /// </summary>
        private string GetBaseFolder()
        {
            return System.Environment.GetEnvironmentVariable("SystemDrive") + "\\Users" + "\\";
        }

        /// <summary>
        /// Returns null when the path is unknown, the file is missing, or the XML does not
        /// deserialize. Each failure except the unknown path is logged. WritePenBatteryLevelRecords
        /// then starts a new collection.
        /// </summary>
        private PenBatteryLevelsCollection ReadLastPenBatteryRecordsResponse()
        {
            PenBatteryLevelsCollection penRecordsXml = null;
            try
            {
                ResetFileWatcherPathIfMetroExists();
                if (!string.IsNullOrEmpty(m_strPenBattLvlFileName))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PenBatteryLevelsCollection));
                    TextReader textReader = null;
                    FileStream fileStream = null;

                    // Opened read-only with FileShare.Read, so opening fails if another handle has
                    // the file open for writing.
                    using (textReader = new StreamReader((fileStream = new FileStream(m_strPenBattLvlFileName, FileMode.Open, FileAccess.Read, FileShare.Read))))
                    {
                        penRecordsXml = (PenBatteryLevelsCollection)serializer.Deserialize(textReader);
                    }
                    fileStream.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
            return penRecordsXml;
        }

        /// <summary>
        /// Returns null for a missing file or bad XML, and every caller treats null as "no saved
        /// state". The path is rebuilt first, so the user and folder are looked up again on each
        /// read.
        /// </summary>
        private AppResponse ReadLastAppResponse()
        {
            AppResponse responseXml = null;
            try
            {
                ResetFileWatcherPathIfMetroExists();
                if (!string.IsNullOrEmpty(m_strResponseFileName))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(AppResponse));
                    TextReader textReader = null;
                    FileStream fileStream = null;

                    using (textReader = new StreamReader((fileStream = new FileStream(m_strResponseFileName, FileMode.Open, FileAccess.Read, FileShare.Read))))
                    {
                        responseXml = (AppResponse)serializer.Deserialize(textReader);
                    }
                    fileStream.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
            return responseXml;
        }

        /// <summary>
        /// Returns the stored local log ticks string, or an empty string when no response could be
        /// read. The parameter is not read.
        /// </summary>
        private string ReadLastLocalBatteryStatusLogTime(bool bStart = false)
        {
            string lastlocalbatteryStatusLogTime = "";

            try
            {
                AppResponse readAppResponseXml = ReadLastAppResponse();

                if (readAppResponseXml == null)
                {
                    lastlocalbatteryStatusLogTime = "";
                }
                else
                {
                    lastlocalbatteryStatusLogTime = readAppResponseXml.LocalBatteryLastLoggedTime;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                lastlocalbatteryStatusLogTime = "";
            }

            return lastlocalbatteryStatusLogTime;
        }

        /// <summary>
        /// Returns DailyBatteryStatusLastLoggedTime from the response file, or an empty string when
        /// the file cannot be read.
        /// </summary>
        private string ReadLastBatteryStatusLogTime(bool bStart = false)
        {
            // Intialized to empty string until a log is written.
            string lastbatteryStatusLogTime = "";

            try
            {
                AppResponse readAppResponseXml = ReadLastAppResponse();

                if (readAppResponseXml == null)
                {
                    lastbatteryStatusLogTime = "";
                }
                else
                {
                    lastbatteryStatusLogTime = readAppResponseXml.DailyBatteryStatusLastLoggedTime;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                lastbatteryStatusLogTime = "";
            }

            return lastbatteryStatusLogTime;
        }

        /// <summary>
        /// Matches the pen id as text, so a stored "12" matches pen 12 but "012" does not. Other
        /// lookups in this class convert the stored id to a number. Any exception, such as a null
        /// record list, is swallowed and gives an empty string.
        /// </summary>
        private string GetLastUserNotifyTimeRecord(AppResponse readXml, uint CurrentPenDeviceId, string level)
        {
            string lastUserNotifyTime = string.Empty;
            bool isRecordFound = false;

            try
            {
                string penDeviceId = Convert.ToString(CurrentPenDeviceId);
                foreach (LowBatteryNotifyTimeRecords record in readXml.LowBatteryNotifyTime)
                {
                    if (record.PenDeviceId.Equals(penDeviceId))
                    {
                        foreach (LowBatteryNotifyTimeElements element in record.LowBatteryNotifyElements)
                        {
                            // Only the first matching element of the first matching record is
                            // used. The break and the isRecordFound check stop both loops.
                            if (element.Level.Equals(level, StringComparison.CurrentCultureIgnoreCase))
                            {
                                lastUserNotifyTime = element.LevelBatteryUserNotifyTime;
                                isRecordFound = true;
                                break;
                            }
                        }

                        if (isRecordFound)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return lastUserNotifyTime;
        }

        /// <summary>
        /// Fills responseXml.LowBatteryNotifyTime from the records in readXml and marks the element
        /// for this pen and level as notified at LastUserNotifyTime. If no record for the pen
        /// exists, a new one with a single element is added.
        /// </summary>
        private void SetLastUserNotifyTimeRecord(AppResponse responseXml, AppResponse readXml, bool UseReadXml, uint CurrentPenDeviceId, string LastUserNotifyTime, string level)
        {
            string lastUserNotifyTime = string.Empty;
            bool isRecordFound = false;
            bool isElementFound = false;

            // input validation

            if (responseXml == null)
                return;

            // CurrentPenDeviceId is unsigned, so this rejects only 0. It returns before the list
            // is created, and the caller then writes a response with no notify records.
            if (CurrentPenDeviceId <= 0)
                return;

            if (UseReadXml && readXml == null)
                return;

            if (responseXml.LowBatteryNotifyTime == null)
            {
                responseXml.LowBatteryNotifyTime = new List<LowBatteryNotifyTimeRecords>();
            }

            try
            {

                if (UseReadXml)
                {
                    // An empty or missing list in the file counts as no record found, so a fresh
                    // record for this pen is added below.
                    if (readXml.LowBatteryNotifyTime != null && readXml.LowBatteryNotifyTime.Count > 0)
                    {
                        foreach (LowBatteryNotifyTimeRecords record in readXml.LowBatteryNotifyTime)
                        {
                            try
                            {
                                // A stored id that is not a valid unsigned number throws here,
                                // before the Add at the end of the loop body. "-1" or "abc"
                                // therefore drops that record from the rewritten file.
                                uint recordPenDeviceId = Convert.ToUInt32(record.PenDeviceId);

                                if (recordPenDeviceId == CurrentPenDeviceId)
                                {
                                    foreach (LowBatteryNotifyTimeElements element in record.LowBatteryNotifyElements)
                                    {
                                        if (element.Level.Equals(level, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            // Convert.ToString(true) is "True", stored as "TRUE".
                                            // Convert.ToBoolean later reads it back without regard
                                            // to case. Every element matching the level is
                                            // updated, not only the first.
                                            element.IsLevelBatteryUserNotified = Convert.ToString(true).ToUpper();
                                            element.LevelBatteryUserNotifyTime = LastUserNotifyTime;
                                            isElementFound = true;
                                        }
                                    }

                                    if (!isElementFound)
                                    {
                                        if (record.LowBatteryNotifyElements == null)
                                        {
                                            record.LowBatteryNotifyElements = new List<LowBatteryNotifyTimeElements>();
                                        }
                                        SetNewLowBatteryNotifyTimeElement(record.LowBatteryNotifyElements, LastUserNotifyTime, level);
                                    }

                                    isRecordFound = true;
                                }

                                // Each record that parsed, matching or not, is moved into the new
                                // response. Pens and levels other than the current one survive the
                                // rewrite.
                                responseXml.LowBatteryNotifyTime.Add(record);
                            }
                            catch (Exception ex)
                            {
                                /// identifies corrupt record.. ignore record!
                            }
                        }
                    }
                    else
                    {
                        isRecordFound = false;
                    }

                    // no file exists, so, create a new one. 
                    if (!isRecordFound)
                    {
                        // Runs when no record for this pen id was found among the parsed ones. The
                        // new record goes after the copied records.
                        SetNewUserNotifyListRecord(responseXml, CurrentPenDeviceId, LastUserNotifyTime, level);
                    }
                }
                else
                {
                    // no file exists, lets create a new file
                    SetNewUserNotifyListRecord(responseXml, CurrentPenDeviceId, LastUserNotifyTime, level);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Appends a record for the pen with one notified element. It does nothing if the response
        /// or its list is null, so SetLastUserNotifyTimeRecord creates the list before calling it.
        /// </summary>
        private void SetNewUserNotifyListRecord(AppResponse responseXml, uint CurrentPenDeviceId, string LastUserNotifyTime, string level)
        {
            // input validation

            if (responseXml == null)
                return;

            if (responseXml.LowBatteryNotifyTime == null)
                return;
            try
            {
                LowBatteryNotifyTimeRecords newRecord = new LowBatteryNotifyTimeRecords();
                newRecord.LowBatteryNotifyElements = new List<LowBatteryNotifyTimeElements>();

                newRecord.PenDeviceId = Convert.ToString(CurrentPenDeviceId);
                SetNewLowBatteryNotifyTimeElement(newRecord.LowBatteryNotifyElements, LastUserNotifyTime, level);

                responseXml.LowBatteryNotifyTime.Add(newRecord);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The level is upper-cased on storage. Lookups compare ignoring case, so they still match
        /// the caller's spelling.
        /// </summary>
        private void SetNewLowBatteryNotifyTimeElement(List<LowBatteryNotifyTimeElements> obj, string LastUserNotifyTime, string level)
        {
            LowBatteryNotifyTimeElements newElement = new LowBatteryNotifyTimeElements();
            newElement.Level = level.ToUpper();
            newElement.IsLevelBatteryUserNotified = Convert.ToString(true).ToUpper();
            newElement.LevelBatteryUserNotifyTime = LastUserNotifyTime;
            obj.Add(newElement);
        }

        /// <summary>
        /// Returns the stored ticks string for the pen and level, or an empty string when there is
        /// no file or no matching element. The empty string makes the caller use the 1441-minute
        /// fallback.
        /// </summary>
        private string ReadLastUserNotifyTime(uint CurrentPenDeviceId, string level)
        {
            // Intialized to empty string until a log is written.
            string lastUserNotifyTime = "";

            try
            {
                AppResponse readAppResponseXml = ReadLastAppResponse();

                if (readAppResponseXml == null)
                {
                    lastUserNotifyTime = "";
                }
                else
                {
                    lastUserNotifyTime = GetLastUserNotifyTimeRecord(readAppResponseXml, CurrentPenDeviceId, level);
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
                lastUserNotifyTime = "";
            }

            return lastUserNotifyTime;
        }

        /// <summary>
        /// Writes the whole collection back over the pen records file. Exceptions are logged, not
        /// thrown.
        /// </summary>
        private void WritePenBatteryRecords(PenBatteryLevelsCollection penRecordsXml)
        {
            try
            {
                ResetFileWatcherPathIfMetroExists();
                if (!string.IsNullOrEmpty(m_strPenBattLvlFileName))
                {
                    if (!File.Exists(m_strPenBattLvlFileName))
                    {
                        // Creates an empty file and closes its handle at once, before the
                        // FileStream below opens it again.
                        File.Create(m_strPenBattLvlFileName).Dispose();
                    }
                    XmlSerializer serializer = new XmlSerializer(typeof(PenBatteryLevelsCollection));
                    TextWriter textWriter = null;
                    // Create truncates, so no tail of a longer earlier document is left behind.
                    using (textWriter = new StreamWriter(new FileStream(m_strPenBattLvlFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite)))
                    {
                        serializer.Serialize(textWriter, penRecordsXml);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Replaces the entire response file with responseXml. Any part the caller did not copy
        /// from the read-back object is lost.
        /// </summary>
        private void WriteAppResponse(AppResponse responseXml)
        {
            try
            {
                ResetFileWatcherPathIfMetroExists();
                if (!string.IsNullOrEmpty(m_strResponseFileName))
                {
                    if (!File.Exists(m_strResponseFileName))
                    {
                        File.Create(m_strResponseFileName).Dispose();
                    }
                    XmlSerializer serializer = new XmlSerializer(typeof(AppResponse));
                    TextWriter textWriter = null;
                    // Written afresh, as the pen records file is.
                    using (textWriter = new StreamWriter(new FileStream(m_strResponseFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite)))
                    {
                        serializer.Serialize(textWriter, responseXml);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Both the notify time and DailyBatteryStatusLastLoggedTime come from DateTime.Now.Ticks,
        /// taken on two separate reads of the clock.
        /// </summary>
        private void WriteBatteryStatusAndUserNotifyTime(string lastBatteryStatus, uint CurrentPenDeviceId, string level)
        {
            try
            {
                AppResponse readXml = ReadLastAppResponse();
                AppResponse responseXml = new AppResponse();
                // Stored as the decimal string of local ticks, the form that the Parse methods
                // turn back with Convert.ToInt64.
                string LastUserNotifyTime = DateTime.Now.Ticks.ToString();

                // The records read back are kept, so other pens and levels survive the rewrite.
                SetLastUserNotifyTimeRecord(responseXml, readXml, readXml != null, CurrentPenDeviceId, LastUserNotifyTime, level);

                // The local log time is carried over from the file; with no file it is written
                // empty, and the next local log check then falls back to 1441 minutes ago.
                responseXml.LocalBatteryLastLoggedTime = readXml != null ? readXml.LocalBatteryLastLoggedTime : "";
                responseXml.DailyBatteryStatusLastLoggedTime = DateTime.Now.Ticks.ToString();

                WriteAppResponse(responseXml);
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Only LocalBatteryLastLoggedTime is set to now. The notify list and the daily time are
        /// taken from the file when it can be read.
        /// </summary>
        private void WriteLocalBatteryLogLastUpdateTime(uint CurrentPenDeviceId, string level)
        {            
            AppResponse readXml = null; 
            try
            {
                readXml = ReadLastAppResponse();
                
                AppResponse responseXml = new AppResponse();

                if (readXml != null)
                {
                    // The read-back list object is reused as is. Records are not validated here,
                    // unlike in SetLastUserNotifyTimeRecord.
                    responseXml.LowBatteryNotifyTime = readXml.LowBatteryNotifyTime;
                    responseXml.DailyBatteryStatusLastLoggedTime = !string.IsNullOrEmpty(readXml.DailyBatteryStatusLastLoggedTime) ? readXml.DailyBatteryStatusLastLoggedTime : "";                    
                }
                else
                {
                    responseXml.LowBatteryNotifyTime = null;
                    // With no readable file, the daily time is also stamped now. The first daily
                    // status check then waits a full interval instead of running at once.
                    responseXml.DailyBatteryStatusLastLoggedTime = DateTime.Now.Ticks.ToString();
                }

                responseXml.LocalBatteryLastLoggedTime = DateTime.Now.Ticks.ToString();
                                
                WriteAppResponse(responseXml);
                
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Mirrors WriteLocalBatteryLogLastUpdateTime with the two timestamps swapped. The daily
        /// time is set to now, and the local time is carried over, or stamped now when there is no
        /// file.
        /// </summary>
        private void WriteBatteryStatusLogOnly(uint CurrentPenDeviceId, string level)
        {            
            AppResponse readXml = null; 
            try
            {
                readXml = ReadLastAppResponse();
                
                AppResponse responseXml = new AppResponse();

                if (readXml != null)
                {
                    responseXml.LowBatteryNotifyTime = readXml.LowBatteryNotifyTime;
                    responseXml.LocalBatteryLastLoggedTime = !string.IsNullOrEmpty(readXml.LocalBatteryLastLoggedTime) ? readXml.LocalBatteryLastLoggedTime : "";
                }
                else
                {
                    responseXml.LowBatteryNotifyTime = null;
                    // The local log time is also stamped now when there is no file, so the first
                    // local log waits one full interval.
                    responseXml.LocalBatteryLastLoggedTime = DateTime.Now.Ticks.ToString();                    
                }

                responseXml.DailyBatteryStatusLastLoggedTime = DateTime.Now.Ticks.ToString();
                                
                WriteAppResponse(responseXml);
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// With no readable file, both log timestamps are written empty. The next checks then fall
        /// back to 1441 minutes ago and treat both logs as due.
        /// </summary>
        private void WriteUserNotifyTimeOnly(uint CurrentPenDeviceId, string level)
        {            
            AppResponse readXml = null; 
            try
            {
                readXml = ReadLastAppResponse();
                
                AppResponse responseXml = new AppResponse();

                string LastUserNotifyTime = DateTime.Now.Ticks.ToString();
                // Like the combined writer, this keeps the notify records read back and sets
                // this pen and level. The two log timestamps are carried over from the file.
                SetLastUserNotifyTimeRecord(responseXml, readXml, readXml != null, CurrentPenDeviceId, LastUserNotifyTime, level);
                
                if(readXml != null)
                {
                    responseXml.DailyBatteryStatusLastLoggedTime = !string.IsNullOrEmpty(readXml.DailyBatteryStatusLastLoggedTime) ? readXml.DailyBatteryStatusLastLoggedTime : "";
                    responseXml.LocalBatteryLastLoggedTime = !string.IsNullOrEmpty(readXml.LocalBatteryLastLoggedTime) ? readXml.LocalBatteryLastLoggedTime : "";
                }
                else
                {
                    responseXml.DailyBatteryStatusLastLoggedTime = "";
                    responseXml.LocalBatteryLastLoggedTime = "";
                }
                WriteAppResponse(responseXml);
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
        }
        
        /// <summary>
        /// Updates the first record whose id parses to PenDeviceId, or appends a new record when
        /// none matches. The same collection object is returned, or a new one if readXml was null.
        /// </summary>
        private PenBatteryLevelsCollection UpdatePenBatteryLevelRecords(PenBatteryLevelsCollection readXml, uint PenDeviceId, string newPenBatteryLevel)
        {
            bool isRecordFound = false;
            
            if (readXml == null)
            {
                readXml = new PenBatteryLevelsCollection();
                AddNewPenBatteryRecord(readXml, PenDeviceId, newPenBatteryLevel);
                return readXml;
            }
            
            // If the deserialized collection has a null PenRecords list, this throws. The
            // exception reaches the catch in WritePenBatteryLevelRecords, and nothing is written.
            foreach (PenBatteryLevelsRecord record in readXml.PenRecords)
            {
                UInt32 recordPenDeviceId = 0;
                try
                {
                    // Records with ids that do not parse are skipped but stay in the collection,
                    // so they are written back unchanged.
                    recordPenDeviceId = Convert.ToUInt32(record.PenDeviceId);
                }
                catch (Exception ex)
                {
                    continue;
                }

                if (recordPenDeviceId == PenDeviceId)
                {
                    // update the battery level
                    record.PenBatteryLevel = newPenBatteryLevel;
                    // Saves the use time twice: as tick text for comparisons, and as
                    // DateTime.Now.ToString() in the current culture's format for reading.
                    record.PenLastUsedTimeTicks = DateTime.Now.Ticks.ToString();
                    record.PenLastUsedDateTime = DateTime.Now.ToString();
                    isRecordFound = true;
                    break;
                }
            }

            // pen device id record not found
            if (!isRecordFound)
            {
                AddNewPenBatteryRecord(readXml, PenDeviceId, newPenBatteryLevel);
            }
            
            return readXml;
        }

        /// <summary>
        /// Creates the list when it is missing. It does not check for an existing record with the
        /// same id, so callers must have searched first.
        /// </summary>
        private void AddNewPenBatteryRecord(PenBatteryLevelsCollection readXml, uint PenDeviceId, string PenBatteryLevel)
        {
            if (readXml == null)
                return;

            if (readXml.PenRecords == null)
            {
                readXml.PenRecords = new List<PenBatteryLevelsRecord>();
            }
            
            PenBatteryLevelsRecord record = new PenBatteryLevelsRecord();
            record.PenDeviceId = Convert.ToString(PenDeviceId);
            record.PenBatteryLevel = PenBatteryLevel;
            record.PenLastUsedTimeTicks = DateTime.Now.Ticks.ToString();
            record.PenLastUsedDateTime = DateTime.Now.ToString();

            readXml.PenRecords.Add(record);
        }
        
        /// <summary>
        /// Reads the pen records file, updates or adds this pen's level and use time, then rewrites
        /// the whole file. Any failure is logged, and the file is left as it was.
        /// </summary>
        public void WritePenBatteryLevelRecords(uint PenDeviceId, string PenBatteryLevel)
        {
            PenBatteryLevelsCollection penRecordsXml = null;
            try
            {
                penRecordsXml = ReadLastPenBatteryRecordsResponse();

                if (penRecordsXml != null)
                {
                    // append to the xml record
                    penRecordsXml = UpdatePenBatteryLevelRecords(penRecordsXml, PenDeviceId, PenBatteryLevel);
                }
                else
                {
                    // create a new record xml
                    penRecordsXml = new PenBatteryLevelsCollection();
                    AddNewPenBatteryRecord(penRecordsXml, PenDeviceId, PenBatteryLevel);
                }

                WritePenBatteryRecords(penRecordsXml);
            }
            catch (Exception e)
            {
                ErrorLog.WriteError(e.ToString());
            }
        }
                
        /// <summary>
        /// Returns false, letting the toast show, when the response file, the pen record or the
        /// Level1 element is missing. It returns true when the element is marked notified.
        /// </summary>
        public bool IsLevel1MessageDisplayedSCAP(uint CurrentPenDeviceId)
        {
            bool isDisplayed = true;

            try
            {
                AppResponse readXml = ReadLastAppResponse();
                if (!IsBatteryLevelMessageDisplayed(readXml, CurrentPenDeviceId, CommonConstants.Level1String))
                    return false;
            }
            catch (Exception ex)
            {
            }
            return isDisplayed;
        }
        
        /// <summary>
        /// Same check for the Level4 element of this pen.
        /// </summary>
        public bool IsLevel4MessageDisplayedSCAP(uint CurrentPenDeviceId)
        {
            bool isDisplayed = true;

            try
            {
                AppResponse readXml = ReadLastAppResponse();
                if (!IsBatteryLevelMessageDisplayed(readXml, CurrentPenDeviceId, CommonConstants.Level4String))
                    return false;
            }
            catch (Exception ex)
            {
            }
            return isDisplayed;
        }
        
        /// <summary>
        /// Same check for the Level5 element of this pen.
        /// </summary>
        public bool IsLevel5MessageDisplayedSCAP(uint CurrentPenDeviceId)
        {
            bool isDisplayed = true;

            try
            {
                AppResponse readXml = ReadLastAppResponse();
                if (!IsBatteryLevelMessageDisplayed(readXml, CurrentPenDeviceId, CommonConstants.Level5String))
                    return false;
            }
            catch (Exception ex)
            {
            }
            return isDisplayed;
        }
        
        /// <summary>
        /// Returns true only when the element is found and its flag reads true, or when an error
        /// occurs during the scan. It returns false for a null response, a null list, or an element
        /// that was not found.
        /// </summary>
        private bool IsBatteryLevelMessageDisplayed(AppResponse readXml, uint CurrentPenDeviceId, string level)
        {
            bool isDisplayed = true;

            if (readXml == null || readXml.LowBatteryNotifyTime == null)
            {
                return false;
            }

            try
            {
                foreach (LowBatteryNotifyTimeRecords record in readXml.LowBatteryNotifyTime)
                {
                    // A stored id that does not parse throws here. The outer catch then returns
                    // isDisplayed, which is still true, so one bad record before the match
                    // suppresses the toast.
                    uint recordPenDeviceId = Convert.ToUInt32(record.PenDeviceId);

                    if (recordPenDeviceId == CurrentPenDeviceId)
                    {
                        foreach (LowBatteryNotifyTimeElements element in record.LowBatteryNotifyElements)
                        {
                            if (element.Level.Equals(level, StringComparison.CurrentCultureIgnoreCase))
                            {
                                try
                                {
                                    // A null flag string converts to false. A value that is not
                                    // "true" or "false" throws, is treated as displayed, and
                                    // suppresses the toast.
                                    isDisplayed = Convert.ToBoolean(element.IsLevelBatteryUserNotified);
                                }
                                catch (Exception ex)
                                {
                                    isDisplayed = true;
                                }
                                if (isDisplayed)
                                {
                                    DebugLog.Instance.OutputDbgString(level + " Element IsDisplayed set to true. Don't display toast.");
                                    return true;
                                }
                                else
                                {
                                    DebugLog.Instance.OutputDbgString(level + " Element IsDisplayed set to false. Allow to display toast.");
                                    return false;
                                }
                            }
                        }
                    }
                }

                DebugLog.Instance.OutputDbgString(level + " Element not present in AppResponse.");
                return false;
            }
            catch (Exception ex)
            {

            }

            return isDisplayed;
        }
                
        /// <summary>
        /// Scans every record and element without stopping early. A missing list or an id that does
        /// not parse throws; the exception is swallowed, and the result found so far is returned.
        /// </summary>
        public bool IsBatteryLevelElementPresent(uint CurrentPenDeviceId, string level)
        {
            AppResponse readXml = null;
            bool isBatteryLevelElementPresent = false;

            try
            {
                readXml = ReadLastAppResponse();

                if (readXml != null)
                {
                    foreach (LowBatteryNotifyTimeRecords record in readXml.LowBatteryNotifyTime)
                    {
                        uint recordPenDeviceId = Convert.ToUInt32(record.PenDeviceId);
                        if (recordPenDeviceId == CurrentPenDeviceId)
                        {
                            foreach (LowBatteryNotifyTimeElements element in record.LowBatteryNotifyElements)
                            {
                                if (element.Level.Equals(level, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    isBatteryLevelElementPresent = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return isBatteryLevelElementPresent;
        }

        /// <summary>
        /// Changes only the IsLevelBatteryUserNotified flag of an existing element and rewrites the
        /// file. Passing false lets the toast for that level show again. A missing element is not
        /// created.
        /// </summary>
        public void SetLevelMessageDisplayed(uint CurrentPenDeviceId, string level, bool setVal)
        {
            AppResponse readXml = null;
            AppResponse responseXml = null;
            try
            {
                readXml = ReadLastAppResponse();
                // The read-back object itself is edited and written. Everything else in the file
                // is preserved exactly as deserialized.
                responseXml = readXml;
                FindAndSetLevelMessageDisplayed(responseXml, CurrentPenDeviceId, level, setVal);
                WriteAppResponse(responseXml);

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Stops at the first element of the first matching pen record. A null response or list
        /// returns without any change.
        /// </summary>
        private void FindAndSetLevelMessageDisplayed(AppResponse responseXml, uint CurrentPenDeviceId, string level, bool setVal)
        {
            bool isRecordFound = false;

            if (responseXml == null || responseXml.LowBatteryNotifyTime == null)
            {
                return;
            }

            try
            {
                foreach (LowBatteryNotifyTimeRecords record in responseXml.LowBatteryNotifyTime)
                {
                    uint recordPenDeviceId = Convert.ToUInt32(record.PenDeviceId);

                    if (recordPenDeviceId == CurrentPenDeviceId)
                    {
                        foreach (LowBatteryNotifyTimeElements element in record.LowBatteryNotifyElements)
                        {
                            if (element.Level.Equals(level, StringComparison.CurrentCultureIgnoreCase))
                            {
                                element.IsLevelBatteryUserNotified = Convert.ToString(setVal).ToUpper();
                                isRecordFound = true;
                                break;
                            }
                        }

                        if (isRecordFound)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// The result equals the catch-all flag AND the per-level flag for this pen type. For
        /// example, catch-all True with a Level4 value of False gives false. The registry is read
        /// again for every sub-check.
        /// </summary>
        public bool IsLevelMsgDisplayAllowed(int PenType, string level)
        {
            // PenType 0 or an empty level is rejected before any registry access.
            if (PenType == 0 || String.IsNullOrEmpty(level))
                return false;

            // Check for CatchAll Flag.
            if (!IsAllLevelMsgDisplayAllowed(PenType, level)) // Ignore all Level Msg except level - test.
                return false;

            // Only if both flag are true then display the msg.
            if (IsAllLevelMsgDisplayAllowed(PenType, level) && IsLevelMessageDisplayAllowed(PenType, level))
                return true;

            // If not allowed through CatchAll flag.
            if (IsAllLevelMsgDisplayAllowed(PenType, level) && !IsLevelMessageDisplayAllowed(PenType, level))
                return false;
            
            return false;
        }

        /// <summary>
        /// Reads the catch-all allow value from the key for this pen type. A read failure, a null
        /// value, or text that is not "True" or "False" is caught and gives false.
        /// </summary>
        private bool IsAllLevelMsgDisplayAllowed(int PenType, string level)
        {
            bool bRet = false;
            object readval = null;
            string RegKeyPath = GetRegistryPath(PenType);
            string RegKeyName = CommonConstants.RegKeyAllowAllBattMsg;
            try
            {
                // HKEY_CURRENT_USER overrides HKEY_LOCAL_MACHINE whenever the subkey exists there,
                // even if the catch-all value is missing in HKEY_CURRENT_USER.
                if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_CURRENT_USER, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, RegKeyPath, RegKeyName);
                    // Convert.ToBoolean accepts "True" or "False" in any case. Other text throws
                    // FormatException, and the catch returns false.
                    bRet = Convert.ToBoolean(readval.ToString());
                    DebugLog.Instance.OutputDbgString("IsAllLevelMsgDisplayAllowed() ==> readval = " + readval.ToString() + " bRet = " + Convert.ToBoolean(readval.ToString()));
                }
                else if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath, RegKeyName);
                    bRet = Convert.ToBoolean(readval.ToString());
                    DebugLog.Instance.OutputDbgString("IsAllLevelMsgDisplayAllowed() ==> readval = " + readval.ToString() + " bRet = " + Convert.ToBoolean(readval.ToString()));
                }
            }
            catch (Exception ex)
            {
            }
            return bRet;
        }
        /// <summary>
        /// The value name comes from GetRegistryKey. A level other than the three known constants
        /// gives an empty value name.
        /// </summary>
        private bool IsLevelMessageDisplayAllowed(int PenType, string level)
        {
            bool bRet = false;
            object readval = null;
            string RegKeyPath = GetRegistryPath(PenType);
            string RegKeyName = GetRegistryKey(level);
            try
            {
                // HKEY_CURRENT_USER is checked before HKEY_LOCAL_MACHINE. Once the path exists
                // under HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE is not consulted even if the value is
                // absent there.
                if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_CURRENT_USER, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, RegKeyPath, RegKeyName);
                    // A missing per-level value under HKEY_CURRENT_USER counts as allowed, so a user
                    // key with only the catch-all flag still lets every level through. Under
                    // HKEY_LOCAL_MACHINE a missing value makes ReadRegistryKey's result null,
                    // ToString throws, and the catch leaves the result false.
                    if(readval == null)
                    {
                        bRet = true;
                        DebugLog.Instance.OutputDbgString("IsLevelMsgDisplayAllowed() ==> HKCU ==> readval is null, return true.");
                    }                        
                    else
                    { 
                        bRet = Convert.ToBoolean(readval.ToString());
                        DebugLog.Instance.OutputDbgString("IsLevelMsgDisplayAllowed() ==> HKCU ==> readval = " + readval.ToString() + " bRet = " + Convert.ToBoolean(readval.ToString()));
                    }
                }
                else if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath, RegKeyName);
                    bRet = Convert.ToBoolean(readval.ToString());
                    DebugLog.Instance.OutputDbgString("IsLevelMsgDisplayAllowed() ==> readval = " + readval.ToString() + " bRet = " + Convert.ToBoolean(readval.ToString()));
                }
            }
            catch (Exception ex)
            {
            }
            return bRet;
        }
        public void SetLowBatteryNotificationRegistry(bool enabled)
        {
            // The catch-all flag is always written under the MCU path in HKEY_CURRENT_USER. Reads for SCAP
            // pens look under the SuperCap path, so SCAP pens never see a value written here.
            string RegKeyPath = GetRegistryPath((int)DeviceType.MCU_AAAA); // CatchAll flag is only for MCU Pen
            string RegKeyName = CommonConstants.RegKeyAllowAllBattMsg;
            SetLowBatteryNotificationRegistryValues(enabled, RegKeyPath, RegKeyName);
        }

        /// <summary>
        /// Always writes to HKEY_CURRENT_USER, as "True" or "False". Once this creates the subkey,
        /// the read methods stop consulting HKEY_LOCAL_MACHINE for that path.
        /// </summary>
        public void SetLowBatteryNotificationRegistryValues(bool enabled, string RegKeyPath, string RegKeyName)
        {
            bool bRet = false;
            try
            {
                // A false return is only logged; the caller is not told that the write failed.
                bRet = regHlpr.WriteRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, RegKeyPath, RegKeyName, Convert.ToString(enabled));

                if (!bRet)
                    DebugLog.Instance.OutputDbgString("SetLowBatteryNotificationRegistryValues() Failed for  ==> RegKeyName = " + RegKeyName);
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// MCU_HID and any other value get an empty path, which the registry helpers receive as is.
        /// </summary>
        public string GetRegistryPath(int PenType)
        {
            switch(PenType)
            {
                case ((int)DeviceType.SCAP):
                    return "SOFTWARE\\Evritra\\LowBatteryNotifier\\SuperCap";
                case ((int)DeviceType.MCU_AAAA):
                    return "SOFTWARE\\Evritra\\LowBatteryNotifier\\MCU-AAAA";                    
            }
            return string.Empty;
        }
        private string GetRegistryKey(string level)
        {
            // A C# string switch matches exactly and with case, so "level1" misses where
            // CommonConstants.Level1String differs in case. The response-file lookups ignore case.
            switch (level)
            {
                case CommonConstants.Level1String:
                    return CommonConstants.RegKeyAllowLevel1BattMsg;
                case CommonConstants.Level4String:
                    return CommonConstants.RegKeyAllowLevel4BattMsg;
                case CommonConstants.Level5String:
                    return CommonConstants.RegKeyAllowLevel5BattMsg;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the per-user folder path and creates the folder if it is missing, without setting
        /// the file names. It does nothing when the user name or PenAppDataFolder is empty.
        /// </summary>
        public void CreateUserFolderPath()
        {
            try
            {
                string strbasepath = IsCaltetixMachine ? cStrAppDataFolderPathCALTETIX : cStrAppDataFolderPath;

                string usrname = GetUserName();
                if (!string.IsNullOrEmpty(usrname))
                {
                    m_strLEPackageName = GetPackageFolderName();
                    if (!string.IsNullOrEmpty(m_strLEPackageName))
                    {
                        string folderPath = string.Empty;
                        // The path is
                        // %SystemDrive%\\Users\\<user>\\AppData\\Local\\Evritra (or CALTETIX)\\<PenAppDataFolder>.
                        // It is built by hand, so a profile stored elsewhere is not found.
                        folderPath = GetBaseFolder() + usrname + strbasepath + m_strLEPackageName;
                        UserFolderPath = folderPath;
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                    }
                } 
            }
            catch (Exception ex)
            {
            }
        }
            

        /// <summary>
        /// Runs before every file read and write. Each time it repeats the WMI user query, rebuilds
        /// the folder path, creates the folder if needed, and sets both file names. If the user
        /// name or package folder is empty, the file names keep their earlier values.
        /// </summary>
        private void ResetFileWatcherPathIfMetroExists()
        {
            try
            {
                string basepath = IsCaltetixMachine ? cStrAppDataFolderPathCALTETIX : cStrAppDataFolderPath;

                string usrname = GetUserName();
                if (!string.IsNullOrEmpty(usrname))
                {
                    m_strLEPackageName = GetPackageFolderName();
                    if (!string.IsNullOrEmpty(m_strLEPackageName))
                    {
                        string folderPath = string.Empty;
                        folderPath = GetBaseFolder() + usrname + basepath + m_strLEPackageName;
                        UserFolderPath = folderPath;                        

                        if (!System.IO.Directory.Exists(folderPath))
                        {
                            System.IO.Directory.CreateDirectory(folderPath);
                        }

                        // Checked again after CreateDirectory. Both file names are set only when
                        // the folder really exists.
                        if (System.IO.Directory.Exists(folderPath))
                        {
                            m_strResponseFileName = folderPath + "\\" + cStrResponseFileName;
                            m_strPenBattLvlFileName = folderPath + "\\" + cStrPenBatteryLevelRecordsFileName;
                            DebugLog.Instance.OutputDbgString("Path of response file = " + m_strResponseFileName);
                        }
                        else
                        {
                            // Clearing the names makes later reads return null and writes skip the
                            // file, until a later call finds the folder.
                            m_sServiceWatchPath = m_strRequestFileName = m_strResponseFileName =
                            m_strPenBattLvlFileName = m_strSvcVersionFileName = string.Empty;
                            DebugLog.Instance.OutputDbgString("Could Not find AppData Directory for Response file");
                        }
                    }                    
                }
                else
                {
                    DebugLog.Instance.OutputDbgString("Username found null or empty");
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// keystore is a hive name such as "HKLM" or "HKEY_CURRENT_USER". The result is null for an
        /// unknown hive, a missing key, a missing value or an exception, and each case is logged.
        /// </summary>
        public object ReadRegistryValue(string keystore, string keypath, string key)
        {
            object value = null;
            try
            {
                Microsoft.Win32.RegistryKey regkey = OpenRegistryKey(keystore, keypath);
                if (regkey != null)
                {
                    // The key is closed right after GetValue, so the returned value does not
                    // depend on the open key.
                    value = regkey.GetValue(key);
                    regkey.Close();
                    if (value == null)
                        ErrorLog.WriteError("Registry read failed for " + keypath);
                }
                else
                {
                    ErrorLog.WriteError("Invalid registry hive or path");
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError("Exception in ReadRegistryValue : " + e.StackTrace);
            }
            return value;
        }

        /// <summary>
        /// Accepts both short and long hive names. Anything else gives null. The single-argument
        /// OpenSubKey opens the key read-only and returns null when the subkey does not exist.
        /// </summary>
        private Microsoft.Win32.RegistryKey OpenRegistryKey(string hive, string keyPath)
        {
            Microsoft.Win32.RegistryKey registryKey;
            try
            {
                switch (hive)
                {
                    case "HKLM":
                    case "HKEY_LOCAL_MACHINE":
                        registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
                        break;
                    case "HKCU":
                    case "HKEY_CURRENT_USER":
                        registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
                        break;
                    case "HKCC":
                    case "HKEY_CURRENT_CONFIG":
                        registryKey = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(keyPath);
                        break;
                    case "HKCR":
                    case "HKEY_CLASSES_ROOT":
                        registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(keyPath);
                        break;
                    case "HKU":
                    case "HKEY_USERS":
                        registryKey = Microsoft.Win32.Registry.Users.OpenSubKey(keyPath);
                        break;
                    default:
                        registryKey = null;
                        break;
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError("Exception in OpenRegistryKey : " + e.StackTrace);
                registryKey = null;
            }
            return registryKey;
        }
        
        /// <summary>
        /// Read from HKEY_LOCAL_MACHINE only. A missing subkey, missing value or read error returns
        /// an empty string.
        /// </summary>
        public string GetAppReleaseVersion()
        {
            string appReleaseVersion = string.Empty;
            object readval = null;
            string RegKeyPath = CommonConstants.RegSubKeyRootPath;
            string RegKeyName = CommonConstants.RegKeyAppReleaseVersion;

            try
            {
                if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath, RegKeyName);
                    // A null readval throws here. The catch then returns the empty string.
                    appReleaseVersion = readval.ToString();
                }
            }
            catch (Exception ex)
            {
                    
            }

            return appReleaseVersion;
        }
        /// <summary>
        /// Returns the version text from the root subkey, or an empty string on any failure.
        /// </summary>
        public string GetPBNAppVersion()
        {
            string pbnVersion = string.Empty;
            object readval = null;
            string RegKeyPath = CommonConstants.RegSubKeyRootPath;
            string RegKeyName = CommonConstants.RegKeyPBNAppVersion;

            try
            {
                // Only HKEY_LOCAL_MACHINE is read for the version, with no per-user override.
                if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath, RegKeyName);
                    pbnVersion = readval.ToString();
                }
            }
            catch (Exception ex)
            {

            }
            return pbnVersion;
        }
        /// <summary>
        /// The registry value means "do not show", so the result is its inverse. "True" gives
        /// false. A missing value or unreadable text fails the conversion and gives true, which
        /// allows the intro.
        /// </summary>
        public bool IsSCAPPenIntroDisplayAllowed()
        {
            bool bDoNotShowSCAPIntro = false;
            object readval = null;
            string RegKeyPath = CommonConstants.RegSubKeyRootPath;
            string RegKeyName = CommonConstants.RegKeyDonotShowSCAPIntro;

            try
            {
                if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_CURRENT_USER, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, RegKeyPath, RegKeyName);
                    bDoNotShowSCAPIntro = Convert.ToBoolean(readval.ToString());
                }
                else if (regHlpr.IsRegSubKeyValid((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath))
                {
                    readval = regHlpr.ReadRegistryKey((int)RegistryHives.HKEY_LOCAL_MACHINE, RegKeyPath, RegKeyName);
                    bDoNotShowSCAPIntro = Convert.ToBoolean(readval.ToString());
                }
            }
            catch (Exception ex)
            {
            }
            // HKEY_CURRENT_USER wins whenever its subkey exists, even when the value is missing
            // there.
            return !bDoNotShowSCAPIntro;
        }

    }
}
