using System;
using System.Diagnostics;
using System.IO;

namespace PenBatterySettings.Common
{
    /// <summary>
    /// Logger for debug text and the manufacturing output file. Both registry switches are read
    /// once, when the single instance is built, so later registry edits are not seen by this
    /// instance.
    /// </summary>
    public class DebugLog
    {
        /// <summary>
        /// The instance is built on first access, and that first access is what reads the registry.
        /// </summary>
        public static DebugLog Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DebugLog();
                }

                return instance;
            }
        }

        private RegistryHelper regHelper = new RegistryHelper();

        private const string debugLogSubKeyPathEvritra = @"SOFTWARE\Evritra\LowBatteryNotifier";
        private const string debugLogSubKeyPathCALTETIX = @"SOFTWARE\CALTETIX\LowBatteryNotifier";
        private const string debugLogWritetoFileValueName = "DebugLog";
        private const string hidoutputlogstofileValueName = "HIDOutputLogs";

        private static bool debuglogviewenable = false;
        private static bool debugLogWritetoFile = false;

        private bool _IsDebugLogsEnabled;
        private bool _IsHidOutputLogsEnabled;
        private static bool IsCaltetixMachine = false;

        private static object _object = new object();
        private static string m_LogfileDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Evritra\PenNotifier\Logs";
        /// <summary>
        /// This path must stay inside m_LogfileDir, because CreateFolder only creates that
        /// directory before WriteToFile appends here.
        /// </summary>
        private static string m_Logfile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Evritra\PenNotifier\Logs" + "\\" + "PBS_DebugLog.txt";

        private static string m_LogfileDirCALTETIX = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\CALTETIX\PenNotifier\Logs";
        private static string m_LogfileCALTETIX = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\CALTETIX\PenNotifier\Logs" + "\\" + "PBS_DebugLog.txt";

        /// <summary>
        /// The manufacturing file sits next to the running executable, so it can only be written
        /// where the process may write to its own folder.
        /// </summary>
        private static string m_ManufacturingLogFileDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        private static string m_ManufacturingLogFile = m_ManufacturingLogFileDir + @"\" + CommonConstants.ManufacturingLogFileName;
        private static StreamWriter m_streamWriter = null;

        private static DebugLog instance = null;

        /// <summary>
        /// Private Constructor
        /// Cannot be called from outside this file
        /// </summary>
        private DebugLog()
        {
            CheckLogsEnabled();
        }

        private void CheckLogsEnabled()
        {
            _IsDebugLogsEnabled = IsDebugLogsEnabled();
            _IsHidOutputLogsEnabled = IsHIDOutputLogsEnabled();
        }

        public void OutputDbgString(string dbgStr)
        {
            if (debuglogviewenable)
            {
                Trace.WriteLine(dbgStr);
            }

            //Check if file write is enabled
            if (_IsDebugLogsEnabled)
            {
                WriteToFile(dbgStr);
            }
        }

        /// <summary>
        /// Appends one timestamped line per call and closes the file each time, so no handle stays
        /// open between calls. Any failure, such as a missing folder, denied access or a file in
        /// use, is swallowed and the line is lost.
        /// </summary>
        private void WriteToFile(string dbgStr)
        {
            string strFileName = string.Empty;

            try
            {
                CreateFolder(); // Create folder if it does not exists

                strFileName = IsCaltetixMachine ? m_LogfileCALTETIX : m_Logfile;

                if (!File.Exists(strFileName))//Create a file to write to.   
                {
                    StreamWriter newFile = File.CreateText(strFileName);
                    newFile.Close();
                }

                // Locking
                lock (_object)
                {
                    // Open the file to write into 
                    m_streamWriter = File.AppendText(strFileName);

                    //Log the string being passed in its own line.
                    m_streamWriter.WriteLine(DateTime.Now.ToString() + "\t" + dbgStr);

                    //Close the file to release resources
                    m_streamWriter.Close();
                }
            }
            catch (Exception) // Some Exception or File does not exists or file already open
            {

            }
        }

        /// <summary>
        /// Unlike WriteToFile, this recreates the file on every call, so it only ever holds the
        /// latest line. It shares the same lock as the debug log.
        /// </summary>
        public void WriteOutputToManufacturingFile(string dbgStr)
        {
            string strFileName = string.Empty;

            try
            {
                strFileName = m_ManufacturingLogFile;

                // Locking
                lock (_object)
                {
                    // Overwrite the file to write into 
                    m_streamWriter = File.CreateText(strFileName);

                    //Log the string being passed in its own line.
                    m_streamWriter.WriteLine(DateTime.Now.ToString() + "\t" + dbgStr);

                    //Close the file to release resources
                    m_streamWriter.Close();
                }
            }
            catch (Exception) // Some Exception or File does not exists or file already open
            {

            }
        }


        /// <summary>
        /// Creates only the per-user debug log folder. The manufacturing file uses the executable's
        /// folder, which already exists.
        /// </summary>
        private void CreateFolder()
        {
            string logFileDir = string.Empty;

            logFileDir = IsCaltetixMachine ? m_LogfileDirCALTETIX : m_LogfileDir;

            if (!Directory.Exists(logFileDir))
            {
                Directory.CreateDirectory(logFileDir);
            }
        }

        public void SetIsCaltetixMachineVar(bool isCaltetixMachine)
        {
            IsCaltetixMachine = isCaltetixMachine;
        }

        /// <summary>
        /// Returns true only when the DebugLog value under the current-user key reads as a boolean.
        /// For example, "true" becomes "TRUE" and gives true, while "1" makes Convert throw and
        /// gives false. A missing subkey returns false. A missing value leaves objRetVal null,
        /// whose ToString throws into the catch, also giving false.
        /// </summary>
        public bool IsDebugLogsEnabled()
        {
            bool debugLogStatus = false;
            string strSubKey = string.Empty;

            if (regHelper == null)
            {
                return false;
            }

            strSubKey = IsCaltetixMachine ? debugLogSubKeyPathCALTETIX : debugLogSubKeyPathEvritra;

            try
            {
                // Check if the registry subkey is valid
                if (!regHelper.IsRegSubKeyValid((int)RegistryHelper.RegKeyHive.CurrentUser, strSubKey))
                {
                    return false;
                }

                //Check if the registry key is valid
                object objRetVal = regHelper.ReadRegistryKey((int)RegistryHelper.RegKeyHive.CurrentUser, strSubKey, debugLogWritetoFileValueName);

                bool tmpDebugLogStatus = Convert.ToBoolean(objRetVal.ToString().ToUpper());

                debugLogStatus = tmpDebugLogStatus;

                // The log folder is created whenever the value is read, even if it is false.
                CreateFolder();
            }
            catch (Exception) // No such key or value  Set it to disabled by default
            {
                debugLogStatus = false;
            }

            return debugLogStatus;
        }


        /// <summary>
        /// Same rules as IsDebugLogsEnabled, applied to the HIDOutputLogs value.
        /// </summary>
        public bool IsHIDOutputLogsEnabled()
        {
            bool hidLogStatus = false;            
            string strSubKey = string.Empty;

            if (regHelper == null)
            {
                return false;
            }

            strSubKey = IsCaltetixMachine ? debugLogSubKeyPathCALTETIX : debugLogSubKeyPathEvritra;

            try
            {
                // Check if the registry subkey is valid
                if (!regHelper.IsRegSubKeyValid((int)RegistryHelper.RegKeyHive.CurrentUser, strSubKey))
                {
                    return false;
                }

                //Check if the registry key is valid
                object objRetVal = regHelper.ReadRegistryKey((int)RegistryHelper.RegKeyHive.CurrentUser, strSubKey, hidoutputlogstofileValueName);

                bool tmpHidLogStatus = Convert.ToBoolean(objRetVal.ToString().ToUpper());

                hidLogStatus = tmpHidLogStatus;

                CreateFolder();
            }
            catch (Exception) // No such key or value  Set it to disabled by default
            {
                hidLogStatus = false;
            }

            return hidLogStatus;
        }
    }
}
