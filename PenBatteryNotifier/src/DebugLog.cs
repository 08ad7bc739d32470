/*
 * Writes diagnostic lines to the trace output and, when a registry flag enables it, appends them
 * with a timestamp to a text file under the local application data folder. One lazily created
 * instance reads the DebugLog and HIDOutputLogs values from a subkey of the current-user hive
 * once, when it is constructed, and OutputDbgString then routes each line by those cached flags.
 * The static IsCaltetixMachine flag, set through SetIsCaltetixMachineVar, switches both the
 * registry subkey and the log folder to their alternative paths for every caller at once.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Timers;
using System.Net.Mime;
using System.Windows.Controls;
using System.IO;

namespace PenBatteryNotifier
{
    public class DebugLog
    {
        #region static var
        /// <summary>
        /// To view the Debug Log in DebugViewer
        /// </summary>
        private static bool debuglogviewenable = false;

        /// <summary>
        /// To write the Debug Log as a file on disk
        /// </summary>
        private static bool debugLogWritetoFile = false;

        /// <summary>
        /// Static, so a value set through any reference applies to every path and subkey lookup
        /// below, including lookups made by later instances.
        /// </summary>
        private static bool IsCaltetixMachine = false;

        const string debugLogSubKeyPathEvritra = "SOFTWARE\\Evritra\\LowBatteryNotifier";
        const string debugLogSubKeyPathCALTETIX = "SOFTWARE\\CALTETIX\\LowBatteryNotifier";

        const string debugLogWritetoFileValueName = "DebugLog";
        const string hidoutputlogstofileValueName = "HIDOutputLogs";

        /// <summary>
        /// Filled once by CheckLogsEnabled from the constructor. Later registry changes or a later
        /// SetIsCaltetixMachineVar call do not update it, so the subkey read is the one
        /// IsCaltetixMachine selected when Instance was first used.
        /// </summary>
        private bool _IsDebugLogsEnabled = false;
        private bool _IsHidOutputLogsEnabled = false;

        /// <summary>
        /// Guards the shared m_streamWriter, so two threads cannot interleave opening, writing and
        /// closing it.
        /// </summary>
        private static object _object = new object();

        /// <summary>
        /// Each log file path lies inside its folder field, and CreateFolder makes that folder
        /// before the file is touched.
        /// </summary>
        private static string m_LogfileDir = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"\Fabrikam\PenNotifier\Logs");
        private static string m_Logfile = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"\Fabrikam\PenNotifier\Logs\PN_DebugLog.txt");

        private static string m_LogfileDirCALTETIX = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"\CALTETIX\PenNotifier\Logs");
        private static string m_LogfileCALTETIX = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"\CALTETIX\PenNotifier\Logs\PN_DebugLog.txt");

        /// <summary>
        /// Shared by every write. Each write opens it in append mode, writes one line and closes
        /// it, so no file handle stays open between lines.
        /// </summary>
        private static System.IO.StreamWriter m_streamWriter;
        private static DebugLog instance = null;

        #endregion

        #region private members
        //read and write registry for required values
        RegistryHelper regHelper = new RegistryHelper();
        #endregion

        #region properties
        /// <summary>
        /// Property to get instance.
        /// </summary>
        public static DebugLog Instance
        {
            get
            {
                // Check for creating the singleton instance.
                if (instance == null)
                {
                    // The constructor reads the registry at this moment, so the first caller fixes
                    // which subkey the cached flags come from.
                    instance = new DebugLog();
                }

                // return the singleton instance.
                return instance;
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// DebugLog constructor is private to restrict others from instantiating
        /// </summary>
        private DebugLog()
        {
            CheckLogsEnabled();
        }
        #endregion

        #region private methods
        private void CheckLogsEnabled()
        {
            //check if debug logs file enabled
            //check if hid outputs logs file enabled
            _IsDebugLogsEnabled = IsDebugLogsEnabled();
            _IsHidOutputLogsEnabled = IsHIDOutputLogsEnabled();
        }

        /// <summary>
        /// The two destinations are checked separately, so a line can go to Trace, to the file, to
        /// both or to neither.
        /// </summary>
        public void OutputDbgString(string dbgStr)
        {
            if (debuglogviewenable)
            {
                System.Diagnostics.Trace.WriteLine(dbgStr);
            }

            if (_IsDebugLogsEnabled)
            {
                WriteToFile(dbgStr);
            }
        }

        private void WriteToFile(string dbgStr)
        {
            // Any failure, such as a folder that cannot be created, ends in the empty catch, so
            // the line is dropped and the caller is never interrupted.
            string path = string.Empty;
            try
            {
                CreateFolder();
                path = IsCaltetixMachine ? m_LogfileCALTETIX : m_Logfile;

                // CreateText makes an empty file and the writer is closed at once, so the append
                // below always finds an existing file.
                if (!System.IO.File.Exists(path))
                {
                    //create a file
                    System.IO.StreamWriter newFile = System.IO.File.CreateText(path);
                    newFile.Close();
                }

                lock (_object)
                {
                    //append into a file
                    m_streamWriter = System.IO.File.AppendText(path);
                    // Each line is the local time in the current culture's default format, a tab,
                    // then the message.
                    m_streamWriter.WriteLine(DateTime.Now.ToString() + "\t" + dbgStr);
                    m_streamWriter.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private void CreateFolder()
        {
            // Directory exceptions are not caught here. They reach WriteToFile or the Is...Enabled
            // methods, which catch them.
            string path = string.Empty;
            path = IsCaltetixMachine ? m_LogfileDirCALTETIX : m_LogfileDir;
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Affects only later folder and subkey lookups. Flags the constructor has already cached
        /// keep the values they were read with.
        /// </summary>
        public void SetIsCaltetixMachineVar(bool isCaltetixMachine)
        {
            IsCaltetixMachine = isCaltetixMachine;
        }

        /// <summary>
        /// Check if Log/Trace have been enabled to write to file. Based on registry entry.
        /// </summary>
        /// <returns></returns>
        public bool IsDebugLogsEnabled()
        {
            bool IsDebugLogEnabled = false;

            string debugLogSubKeyPath = string.Empty;

            if (regHelper == null)
            {
                return false;
            }

            debugLogSubKeyPath = IsCaltetixMachine ? debugLogSubKeyPathCALTETIX : debugLogSubKeyPathEvritra;

            try
            {
                // A missing subkey returns false before any value is read, and no folder is
                // created.
                bool isValid = regHelper.IsRegSubKeyValid((int)RegistryHives.HKEY_CURRENT_USER, debugLogSubKeyPath);
                if (!isValid)
                {
                    return false; 
                }

                object DebugLogFlag = regHelper.ReadRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, debugLogSubKeyPath, debugLogWritetoFileValueName);
                // Convert.ToBoolean accepts "True" or "False" in any case. Text such as "1" throws
                // FormatException, which the catch below turns into false.
                bool result = Convert.ToBoolean(DebugLogFlag.ToString().ToUpper());
                IsDebugLogEnabled = result;

                // The folder is created once the value has been read and parsed, whether it said
                // true or false.
                CreateFolder();
            }
            catch (Exception)
            {
                IsDebugLogEnabled = false;
            }

            return IsDebugLogEnabled;
        }

        /// <summary>
        /// Check if HID output logs have been enabled to write to file. Based on registry entry.
        /// </summary>
        /// <returns></returns>
        public bool IsHIDOutputLogsEnabled()
        {
            // Follows the same steps as IsDebugLogsEnabled, but reads the HIDOutputLogs value from
            // the same subkey.
            bool IsDebugLogEnabled = false;

            string debugLogSubKeyPath = string.Empty;

            if (regHelper == null)
            {
                return false;
            }

            debugLogSubKeyPath = IsCaltetixMachine ? debugLogSubKeyPathCALTETIX : debugLogSubKeyPathEvritra;

            try
            {
                bool isValid = regHelper.IsRegSubKeyValid((int)RegistryHives.HKEY_CURRENT_USER, debugLogSubKeyPath);
                if (!isValid)
                {
                    return false;
                }

                object DebugLogFlag = regHelper.ReadRegistryKey((int)RegistryHives.HKEY_CURRENT_USER, debugLogSubKeyPath, hidoutputlogstofileValueName);
                bool result = Convert.ToBoolean(DebugLogFlag.ToString().ToUpper());
                IsDebugLogEnabled = result;

                CreateFolder();
            }
            catch (Exception)
            {
                IsDebugLogEnabled = false;
            }

            return IsDebugLogEnabled;
        }
        #endregion
    }//end DebugLog
}
