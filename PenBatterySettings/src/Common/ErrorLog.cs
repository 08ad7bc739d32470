#region UsingDirectives
// System
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

using Microsoft.Win32;
#endregion

namespace PenBatterySettings.Common
{
    /// <summary>
    /// Static-only logger: WriteError appends timestamped lines to PBS_ErrorLog.txt, and
    /// ExceptionHandler records unhandled exceptions to a crash file in the same folder under
    /// CommonApplicationData. IsCaltetixMachine picks between two folder sets and is read on every
    /// call, so changing it redirects later writes.
    /// </summary>
    internal class ErrorLog
    {
        public const string m_gstrQuickDisplayRegistryPath = @"Software\Evritra\MobileHotspt";

        /// <summary>
        /// Lock shared by ExceptionHandler and WriteError, so file writes from different threads
        /// run one at a time.
        /// </summary>
        private static object _object = new Object();
        /// <summary>
        /// Becomes true only after the static constructor has hooked the unhandled-exception event;
        /// while it is false, WriteError writes nothing.
        /// </summary>
        private static bool m_fAppLogEnabled = false;
        private static string crashfile = @"PELNOVIKCrashFile.txt";
        private static StreamWriter m_streamWriter;

        /// <summary>
        /// Defaults to false, which selects the first folder set until
        /// SetIsCaltetixMachineVar(true) is called.
        /// </summary>
        private static bool IsCaltetixMachine = false;

        private static string m_LogfileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\Active-Pen-Low-Battery-Notifier";
        private static string m_Logfile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\Active-Pen-Low-Battery-Notifier\PBS_ErrorLog.txt";

        private static string m_LogfileDirCALTETIX = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CALTETIX\Active-Stylus-Pen-Battery-Notifier";
        private static string m_LogfileCALTETIX = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CALTETIX\Active-Stylus-Pen-Battery-Notifier" + @"\PBS_ErrorLog.txt";

        /// <summary>
        /// Runs once, before the first use of any static member. Both catches keep a failure out of
        /// the type initializer, but in that case m_fAppLogEnabled stays false and WriteError does
        /// nothing for the rest of the process.
        /// </summary>
        static ErrorLog()
        {
            try
            {
                InitExceptionHandler();
                m_fAppLogEnabled = true;
            }
            catch (IOException ex)
            {
                string m = ex.Message;
            }
            catch (Exception ex)
            {
                string m = ex.Message;
            }
        }   //static ErrorLog

        public static void SetIsCaltetixMachineVar(bool isCaltetixMachine)
        {
            IsCaltetixMachine = isCaltetixMachine;
        }

        private static void InitExceptionHandler()
        {
            // Add the event handler for handling UI thread exceptions to the event.
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Because the static constructor runs once, the handler is added once, and it then
            // sees exceptions left uncaught on any thread of the current AppDomain.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);

        }   //InitExceptionHandler

        public static void ExceptionHandler(object sender, System.UnhandledExceptionEventArgs args)
        {
            // ExceptionObject is typed as object, so it is cast to reach Message and the stack
            // frames.
            Exception e = (Exception)args.ExceptionObject;
            string strFile = "";

            // The crash file goes into the error log folder, which is created first.
            strFile = (IsCaltetixMachine ? m_LogfileDirCALTETIX : m_LogfileDir) + "\\" + crashfile;

            // Enter sits before the try so that the finally calls Exit only once the lock is
            // actually held.
            Monitor.Enter(_object);
            try
            {

                CreateFolder();
                int tid = Thread.CurrentThread.ManagedThreadId;
                Process currentProcess = Process.GetCurrentProcess();
                // AppendText creates the file when it is absent, so each crash adds its record
                // after the earlier ones.
                using (StreamWriter w = File.AppendText(strFile))
                {
                    // Passing true asks for file names and line numbers; without debug symbols,
                    // GetFileName gives null and GetFileLineNumber gives 0 for a frame.
                    StackTrace trace = new StackTrace(e, true); //Capture stack trace information of the exception
                    w.WriteLine(string.Format("DateTime: {0}", DateTime.Now));
                    w.WriteLine("****************************Exception Details****************************");
                    w.WriteLine("Process : {0}", currentProcess.ProcessName);
                    w.WriteLine("Process Id : {0}", currentProcess.Id);
                    w.WriteLine("Error	: " + e.Message.ToString().Trim());
                    w.WriteLine("Logging Stack Trace :");
                    // Writes one line per frame and skips any null frame.
                    for (int i = 0; i < trace.FrameCount; i++)
                    {
                        StackFrame frame = trace.GetFrame(i);
                        if (frame != null)
                        {
                            w.WriteLine("File : {0} Method: {1} Line Number: {2}", frame.GetFileName(), frame.GetMethod(), frame.GetFileLineNumber());
                        }
                    }
                    w.WriteLine("*************************************************************************");
                }

            }
            catch (IOException ex)
            {
                string m = ex.Message;
                //エラーログファイルにエラーを書き込めない。
                //何にもできない
            }
            catch (Exception ex)
            {
                string m = ex.Message;
            }
            finally
            {
                Monitor.Exit(_object);
            }
        }   //ExceptionHandler

        /// <summary>
        /// Reads a registry value as an int. It returns true only when the subkey opens, the value
        /// exists and its text parses, so a stored "12" gives 12 but "abc" gives false. dwValue is
        /// 0 on every false path, including a null or empty strSubKey, which skips the registry
        /// entirely; any exception is swallowed.
        /// </summary>
        public static bool RegistryReadDwordValue(RegistryHive hive, string strSubKey, string strName, out int dwValue)
        {
            bool bRet = false;
            dwValue = 0;
            if (!string.IsNullOrEmpty(strSubKey))
            {
                try
                {
                    // RegistryView.Default follows the bitness of the running process.
                    RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                    RegistryKey k = key.OpenSubKey(strSubKey, RegistryKeyPermissionCheck.ReadSubTree);
                    key.Close();
                    if (k != null)
                    {
                        object obj = k.GetValue(strName);
                        k.Close();
                        if (obj != null)
                        {
                            bRet = int.TryParse(obj.ToString(), out dwValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return bRet;
        }


        /// <summary>
        /// Appends one line, DateTime.Now then a tab then sVar, to the log picked by
        /// IsCaltetixMachine, creating the folder and an empty file first. Every exception,
        /// including one from creating the folder or the file, is caught here, so a logging failure
        /// is not passed on to callers such as RegistryHelper.
        /// </summary>
        public static void WriteError(string sVar)
        {
            string strFileName = "";
            strFileName = IsCaltetixMachine ? m_LogfileCALTETIX : m_Logfile;

            try
            {
                if (m_fAppLogEnabled)
                {
                    CreateFolder();
                    if (!File.Exists(strFileName))//Create a file to write to.   
                    {
                        StreamWriter newFile = File.CreateText(strFileName);
                        newFile.Close();
                    }

                    // Locking
                    Monitor.Enter(_object);
                    try
                    {
                        // Open the file to write into 
                        m_streamWriter = File.AppendText(strFileName);

                        //Log the string being passed in its own line.
                        m_streamWriter.WriteLine(DateTime.Now.ToString() + "\t" + sVar);

                        //Close the file to release resources
                        m_streamWriter.Close();
                    }
                    finally
                    {
                        Monitor.Exit(_object);
                    }
                }
            }
            catch (Exception e)
            {
                //エラーログファイルにエラーを書き込めない。
                //何にもできない
            }
        }
        /// <summary>
        /// Creates the folder chosen by IsCaltetixMachine when it is missing; CreateDirectory also
        /// creates any missing parent folders.
        /// </summary>
        private static void CreateFolder()
        {
            string logFileDir = @"";

            logFileDir = IsCaltetixMachine ? m_LogfileDirCALTETIX : m_LogfileDir;

            if (!Directory.Exists(logFileDir))
            {
                Directory.CreateDirectory(logFileDir);
            }
        }

    }   //class ErrorLog

}   //namespace PenBatterySettings.Common
