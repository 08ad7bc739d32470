/*
 * Runs a hidden window that receives pen events as window messages, counts each pen's reported
 * battery levels and, once enough reports have built up, warns the user with a toast on OS version
 * 6.2 or 6.3, or a tray balloon otherwise. MessageProc copies each battery packet, feeds two
 * per-pen accumulators and calls AnalyzeDataAndShowToast, which applies a level-5 majority rule
 * for most pens and a level 4, 5 and 1 sequence for SuperCap pens. Timers started in Window_Loaded
 * periodically send the prominent level to metrics and to per-pen CSV files, play a CSV-scripted
 * demo and remove the tray icon. The constructor keeps one copy per session: a second copy
 * forwards a window message or its command line over a named pipe and shuts down, and the running
 * copy turns these into the welcome screen or the settings app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Threading;
using System.Reflection;
using System.Windows.Interop;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using PenBatteryNotifier.Views;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;


namespace PenBatteryNotifier
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Private message ids are WM_USER (0x0400) plus an offset, so WM_USER_BATTERY_LEVEL_5 is
        /// 0x0409. MessageProc matches on these exact values, so the pen library registered in
        /// Window_Loaded and any copy of this app sending WM_USER_START_PENSETTINGS must use the
        /// same offsets.
        /// </summary>
        private const int WM_USER = 0x0400;
        private const int WM_USER_PEN_IN_RANGE = WM_USER + 1;
        private const int WM_USER_PEN_OUT_OF_RANGE = WM_USER + 2;
        private const int WM_USER_BARREL_BUTTON_PRESS = WM_USER + 3;
        private const int WM_USER_BARREL_BUTTON_RELEASE = WM_USER + 4;
        /// <summary>
        /// For the five battery messages the level comes from the message id itself. MessageProc
        /// does not take it from the packet's m_penBatteryLevel field, which it only logs.
        /// </summary>
        private const int WM_USER_BATTERY_LEVEL_1 = WM_USER + 5;
        private const int WM_USER_BATTERY_LEVEL_2 = WM_USER + 6;
        private const int WM_USER_BATTERY_LEVEL_3 = WM_USER + 7;
        private const int WM_USER_BATTERY_LEVEL_4 = WM_USER + 8;
        private const int WM_USER_BATTERY_LEVEL_5 = WM_USER + 9;
        private const int WM_USER_START_PENSETTINGS = WM_USER + 10;

        /// <summary>
        /// Per-pen counts kept only while the pen's IsLevel5Reported flag is set. The lambda makes
        /// PenDeviceId the key. This collection feeds the level-5 decision for MCU_AAAA and
        /// unrecognised pens, and decides which pens the metrics pass visits.
        /// </summary>
        private LogAccumulatorCollection<uint, LogAccumulator> penLogs = new LogAccumulatorCollection<uint, LogAccumulator>(x => x.PenDeviceId);
        /// <summary>
        /// Counts every accepted report for every pen, keyed the same way. It feeds the SuperCap
        /// decision, the prominent level for metrics and local CSV rows, and the records written
        /// when the pen leaves range. The SuperCap decision and the local logging pass both clear
        /// it.
        /// </summary>
        private LogAccumulatorCollection<uint, LogAccumulator> penLogsAllLevel = new LogAccumulatorCollection<uint, LogAccumulator>(x => x.PenDeviceId);

        /// <summary>
        /// Set and cleared by the in-range and out-of-range messages. Only the demo timer reads it.
        /// </summary>
        private bool penInRange;
        private System.Timers.Timer DemoThreadTimer;

        /// <summary>
        /// Milliseconds passed to ShowBalloonTip. The icon itself is disposed separately by the
        /// 10-second hide timer.
        /// </summary>
        const int balloonDisplayTime = 5000;
        const string balloonDisplayTitle = "Pen Battery Low!";
        const string balloonDisplayMsgText = "The pen battery is in critical low condition. Please change immediately.";

        /// <summary>
        /// Seconds between demo ticks and the minimum gap between demo toasts. The default of 1 is
        /// replaced from settings when demo mode is on.
        /// </summary>
        private int demoInterval = 1;
        /// <summary>
        /// DateTime ticks of the last demo toast. 0 means none has been shown yet, which lets the
        /// first LEVEL5 row show at once without the gap check.
        /// </summary>
        private long LastDemoToastDisplayedTicks = 0;
        /// <summary>
        /// Index of the next row of levels to play. It only ever grows, so the demo runs through
        /// the CSV once per session.
        /// </summary>
        private int lastListReadPosition = 0;

        #region Windows8_1_Specific

        private int nTickCount;
        private int mDisplayCount;
        private CommonUtils cmnUtils = new CommonUtils();
        /// <summary>
        /// The last notifier and toast are kept so that ShowToastNotification can hide the previous
        /// toast before it shows a new one.
        /// </summary>
        private ToastNotifier m_ToastNotifier;
        private ToastNotification m_toast;
        /// <summary>
        /// Set once by CheckOSVersion. True sends every warning to toasts, false sends it to tray
        /// balloons.
        /// </summary>
        private bool IsWindowsBlue = false;
        /// <summary>
        /// Each timer is created on first use by its Update...Timer method and stopped at the start
        /// of its own Elapsed handler, so it fires again only when something reschedules it.
        /// </summary>
        private System.Timers.Timer MetricsLoggingTimer;
        private System.Timers.Timer LocalBatteryLoggingTimer;
        private System.Timers.Timer TrayBalloonHideTimer;

        #endregion

        #region Windows7_Specific
        /// <summary>
        /// Created when a balloon is needed, then disposed and set back to null by
        /// TrayBalloonHideTimer_Elapsed, so each balloon after a hide builds a fresh icon.
        /// </summary>
        System.Windows.Forms.NotifyIcon notifyIcon = null;
        #endregion

        #region Common
        /// <summary>
        /// Id of the pen that last sent a battery or barrel message. The metrics and local logging
        /// timers and WritePenValuesAsync read it. It stays 0 until the first such message, and the
        /// timers treat 0 as no pen yet.
        /// </summary>
        uint g_currentPenDeviceId = 0;

        #endregion

        #region DemoMode_Vars
        /// <summary>
        /// One inner list per row of test.csv. The demo timer reads only the first column of each
        /// row.
        /// </summary>
        List<List<string>> levels = new List<List<string>>();
        #endregion

        #region CALTETIXMachine
        /// <summary>
        /// Set in Window_Loaded from the system check. It selects resource strings and the toast
        /// notifier id, and through InitCaltetixMachineVars it also selects the paths used by the
        /// helpers.
        /// </summary>
        private bool isCaltetixMachine = false;
        private SystemInformationValidator sysInfoValidator = new SystemInformationValidator();
        #endregion

        #region Debug_LogEnableDisable
        private bool IsDebugLogsEnabled = false;
        /// <summary>
        /// IsHidOutputLogsEnabled is handed to the pen library at registration, so Window_Loaded
        /// reads it before registering.
        /// </summary>
        private bool IsHidOutputLogsEnabled = false;
        #endregion

        #region LocalLogging
        /// <summary>
        /// Folder for the per-pen local CSV files, filled by CreateLocalLogsOutputDir. It stays
        /// empty when local logging is off, and in that case no local log timer runs to write
        /// there.
        /// </summary>
        string programDataDir = string.Empty;
        #endregion

        #region CommandLine
        /// <summary>
        /// cmdlinesb collects pipe messages until the end marker arrives. cmdline holds the joined
        /// text handed to StartCmdLineParamsAsync.
        /// </summary>
        StringBuilder cmdlinesb = new StringBuilder();
        string cmdline = string.Empty;
        #endregion

        /// <summary>
        /// Decides, before the window loads, whether this process keeps running. Example: two
        /// copies in this session give instances = 2, so the newer copy forwards its launch and
        /// shuts down. A lone process gives 0, because the count is only taken when
        /// GetProcessesByName finds more than one process.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();

                // The process list includes this process, so a count above 1 means another copy is
                // running in the same user session. Copies in other sessions are ignored.
                int instances = 0;
                Process[] processesByName = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                if (processesByName.Length > 1)
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    for (int i = 0; i < processesByName.Length; i++)
                    {
                        if (processesByName[i].SessionId == currentProcess.SessionId)
                        {
                            instances++;
                        }
                    }
                }

                // Element 0 is the program path, so Length == 1 means no arguments were given and
                // Length > 1 means at least one.
                string[] cmdLineArgs = Environment.GetCommandLineArgs();
                string releaseversion = cmnUtils.GetAppReleaseVersion();
                // releaseId travels as lParam of the forwarded message.
                int releaseId = GetReleaseId(releaseversion);
                IntPtr hWnd = IntPtr.Zero;
                // Both forwarding branches log through DebugLog.Instance. If this is its first
                // use, the instance is created here, before Window_Loaded has set the machine
                // flag.
                if (instances > 1)
                {
                    if (cmdLineArgs.Length == 1)
                    {
                        // The title must match the Title in MainWindow.xaml exactly, or no window
                        // is found.
                        hWnd = InteropHelper.FindWindow(null, "MainWindow - Active Pen Low Battery Notifier");
                        // The running instance handles WM_USER_START_PENSETTINGS by reading its
                        // own release version. The second instance then shuts itself down.
                        InteropHelper.SendMessage(hWnd, (uint)WM_USER_START_PENSETTINGS, IntPtr.Zero, (IntPtr)releaseId);
                        DebugLog.Instance.OutputDbgString("Evritra Active Pen Low Battery Notifier:  Already running");
                        Application.Current.Shutdown();
                    }
                    else if (cmdLineArgs.Length > 1)
                    {
                        // The running copy acts on these arguments when they arrive through its pipe.
                        SendCmdLine(string.Join(" ", cmdLineArgs.Skip(1)));
                        DebugLog.Instance.OutputDbgString("Evritra Active Pen Low Battery Notifier:  Already running");
                        Application.Current.Shutdown();
                    }
                }
                else if (instances == 1)
                {
                    // instances is 1 when other copies exist only in other sessions, and this
                    // branch then behaves like the lone-process branch below.
                    if (cmdLineArgs.Length == 1)
                    {
                        // Only a launch with no arguments starts the release action, such as the
                        // welcome screen or the settings app.
                        StartCmdLineParamsAsync(releaseversion);
                    }
                }
                else if (cmdLineArgs.Length == 1)
                {
                    // instances is 0 when this is the only process with that name. In this branch
                    // and the one above, a first copy started with arguments does not act on them.
                    StartCmdLineParamsAsync(releaseversion);
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so construction still completes after it is
                // logged.
                ErrorLog.WriteError("Failed to construct MainWindow : " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window only carries the message hook and stays hidden for the whole session.
                this.Visibility = Visibility.Hidden;
                // IsWindowsBlue is set before any timer or message can lead to a notification, so
                // every notification path already knows whether to use toasts or balloons.
                CheckOSVersion();

                //Is CALTETIX machine enableemnt
                if (sysInfoValidator.IsCALTETIXManufacturedMachine)
                {
                    // The machine flag reaches the helpers before CreateUserFolderPath and
                    // CheckDebugLoggingEnabled run. As a result, DebugLog reads the alternative
                    // registry subkey in the check below.
                    isCaltetixMachine = true;
                    InitCaltetixMachineVars();
                }

                //Create the user path writable folder
                if (cmnUtils != null)
                {
                    // The user folder path created here is later passed to the pen library at
                    // registration.
                    cmnUtils.CreateUserFolderPath();
                }

                // This reads the registry again through DebugLog. The flags DebugLog cached for
                // its own file writing are not changed.
                CheckDebugLoggingEnabled();

                // When resources fail to load, the app exits before any timer or pen hook is set
                // up.
                if(!ResourceHelper.Instance.IsResourceHelperInitSuccess())
                {
                    //Resource is not initialized properly
                    DebugLog.Instance.OutputDbgString("ResourceManager Initialization Failed. " + ResourceHelper.Instance.GetCurrentUiCultureName() + " UI culture is not supported. Exiting...");
                    ErrorLog.WriteError("ResourceManager Initialization Failed. " + ResourceHelper.Instance.GetCurrentUiCultureName() + " UI culture is not supported. Exiting...");
                    Application.Current.Shutdown();
                    return;
                }

                // ResourceHelper gets the machine flag only after its initialisation check has
                // passed, and it uses the flag when it picks machine-specific strings.
                ResourceHelper.Instance.IsCaltetixMachine = this.isCaltetixMachine;

                // Command lines from a second copy arrive here.
                PipeServer.Instance.Listen(CommonConstants.pipename, PipesMessageHandler);

                if (IsMetricsLoggingEnabled())
                {
                    // The first metrics check comes after 5 minutes, which is 300,000 ms. Later
                    // intervals come from the settings.
                    UpdateMetricsLogTimer(5 * 60 * 1000);//5 min
                }

                if (IsLocalLoggingEnabled())
                {
                    // The directory is made before the first timer tick, because that tick writes
                    // rows into it.
                    CreateLocalLogsOutputDir();
                    // Local logging first checks after 1 minute, which is 60,000 ms.
                    UpdateLocalBatteryLogTimer(60 * 1000);//1 min
                }

                if (IsDemoFlagEnabled())
                {
                    // The interval is read before ReadCsv, and the timer starts only after the
                    // whole CSV is loaded. ReadCsv runs here on the UI thread and may sleep up to
                    // six seconds while it retries the open.
                    demoInterval = cmnUtils.ReadDemoInterval();

                    if (levels != null)
                    {
                        ReadCsv(levels);
                    }

                    // demoInterval is in seconds, so it is multiplied by 1000 for the timer.
                    UpdateDemoThreadTimer(demoInterval * 1000);
                }

                // An old Wintab install leads to a message box and then shutdown, before the pen
                // hook is registered.
                if (sysInfoValidator.IsOldWintabInstalled)
                {
                    ShowOldWintabUserMsg();
                    Application.Current.Shutdown();
                    return;
                }

                // The window handle exists once the window has loaded. FromHwnd returns null when
                // no HwndSource is attached, and then neither the hook nor the pen registration
                // happens. The hook is added before the handle is given to the pen library, so
                // messages it sends afterwards reach MessageProc.
                WindowInteropHelper wih = new WindowInteropHelper(this);
                HwndSource s = HwndSource.FromHwnd(wih.Handle);
                if (null != s)
                {
                    //Registering window message hook
                    s.AddHook(new HwndSourceHook(MessageProc));
                    //Register for pen events in PenEventslib.dll
                    InteropHelper.RegisterForPenEventsNotification(s.Handle.ToInt32(), IsHidOutputLogsEnabled, cmnUtils.UserFolderPath);
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged. A failure partway through leaves the later steps,
                // such as the pipe, the timers or the pen hook, unset while the app keeps running.
                ErrorLog.WriteError("Failed to load MainWindow : " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// The whole argument string goes as one pipe message, followed by the marker, so the
        /// receiver normally joins a single part.
        /// </summary>
        private void SendCmdLine(string cmdlineargs)
        {
            // "endcmdl" marks the end of one command line. The receiver runs nothing until it
            // arrives.
            PipeClient.Instance.Send(cmdlineargs, CommonConstants.pipename, 1000);
            PipeClient.Instance.Send(CommonConstants.endpipestr, CommonConstants.pipename, 1000);
        }

        private void PipesMessageHandler(string message)
        {
            try
            {
                // Parts are joined with single spaces and trimmed at the end. For example,
                // "Release2" followed by "endcmdl" gives "Release2".
                if (message != CommonConstants.endpipestr)
                {
                    cmdlinesb.Append(message);
                    cmdlinesb.Append(" ");
                }
                else
                {
                    cmdline = cmdlinesb.ToString().Trim();
                    StartCmdLineParamsAsync(cmdline);
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteError("Exception in PipesMessageHandler : " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Any version string naming neither release maps to 1.
        /// </summary>
        private int GetReleaseId(string appreleaseversion)
        {
            if (appreleaseversion.Contains(CommonConstants.release1part))
            {
                return 1;
            }
            else if (appreleaseversion.Contains(CommonConstants.release2part))
            {
                return 2;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// CommonUtils, ErrorLog and DebugLog read this flag when they later choose paths and
        /// subkeys, so it is passed to all three before they are used in Window_Loaded.
        /// </summary>
        private void InitCaltetixMachineVars()
        {
            cmnUtils.SetIsCaltetixMachineVar(isCaltetixMachine);
            ErrorLog.SetIsCaltetixMachineVar(isCaltetixMachine);
            DebugLog.Instance.SetIsCaltetixMachineVar(isCaltetixMachine);
        }

        /// <summary>
        /// Both values come from the same registry subkey. A missing subkey or an unparsable value
        /// gives false.
        /// </summary>
        private void CheckDebugLoggingEnabled()
        {
            IsDebugLogsEnabled = DebugLog.Instance.IsDebugLogsEnabled();
            IsHidOutputLogsEnabled = DebugLog.Instance.IsHIDOutputLogsEnabled();
        }

        /// <summary>
        /// MessageBox.Show blocks until the user presses OK, so Window_Loaded shuts down only after
        /// the message has been acknowledged.
        /// </summary>
        private void ShowOldWintabUserMsg()
        {
            string messagedismissText = ResourceHelper.Instance.GetMachineSpecificString("Message_OldWintabDriverInstalled", this.isCaltetixMachine);
            string BalloonDisplayTitle = ResourceHelper.Instance.GetMachineSpecificString("Message_BalloonDisplayTitle", this.isCaltetixMachine);
            MessageBox.Show(messagedismissText, BalloonDisplayTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void CreateLocalLogsOutputDir()
        {
            //Create the AppData writable folder   
            try
            {
                // programDataDir is assigned before the directory check, so it keeps the path even
                // when creation fails. LogValues then catches and logs each failed write.
                programDataDir = CommonUtils.m_programDataDir;
                if (!Directory.Exists(programDataDir))
                {
                    System.IO.Directory.CreateDirectory(programDataDir);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Could Not create local log output directory : " + ex.Message + " " + ex.StackTrace);
            }
        }
        private bool IsMetricsLoggingEnabled()
        {
            bool isMetricsLoggingEnabled = false;
            try
            {
                // Convert.ToBoolean returns false for a null string without throwing. Any other
                // text that is not true or false, in any case, throws FormatException and lands in
                // the catch.
                string metricsLoggingEnableFlag = cmnUtils.ReadMetricsLoggingFlag();
                isMetricsLoggingEnabled = Convert.ToBoolean(metricsLoggingEnableFlag);
            }
            catch (Exception)
            {
                isMetricsLoggingEnabled = false;             
            }
            return isMetricsLoggingEnabled;
        }

        private bool IsLocalLoggingEnabled()
        {
            // Local logging defaults to on when the flag cannot be read or parsed, while metrics
            // and demo mode default to off.
            bool isLocalLoggingEnabled = true;
            try
            {
                // A null string converts to false without an exception. So only an exception from
                // the read, or text that fails to parse, reaches the catch and turns local logging
                // on.
                string localLoggingEnableFlag = cmnUtils.ReadLocalLoggingFlag();
                isLocalLoggingEnabled = Convert.ToBoolean(localLoggingEnableFlag);
            }
            catch (Exception)
            {
                isLocalLoggingEnabled = true;
            }
            return isLocalLoggingEnabled;
        }

        private bool IsDemoFlagEnabled()
        {
            bool isDemoFlagEnabled = false;
            try
            {
                string demoFlagEnable = cmnUtils.ReadDemoFlag();
                // Demo mode starts only for text that parses as true. Null text or text that fails
                // to parse leaves it off.
                isDemoFlagEnabled = Convert.ToBoolean(demoFlagEnable);
            }
            catch (Exception)
            {
                isDemoFlagEnabled = false;
            }

            return isDemoFlagEnabled;
        }

        /// <summary>
        /// Selects which collection the helper methods inspect: 1 for penLogs and 2 for
        /// penLogsAllLevel. Any other value leaves their collection null, and those helpers then
        /// return false.
        /// </summary>
        enum selectLogAccumulator
        {
            level5LogsOnly = 1, allLevelLogs=2
        };

        private void CheckOSVersion()
        {
            // OSVersion.ToString gives text such as "Microsoft Windows NT 6.3.9600.0", and the
            // checks below look for the version number as a substring of it.
            string OSString = System.Environment.OSVersion.ToString();

            // Version 6.2 or 6.3 uses toast notifications. Anything else, including later versions
            // whose string lacks these, uses tray balloons.
            if (OSString.Contains("6.3"))
            {
                IsWindowsBlue = true;
            }
            else if (OSString.Contains("6.2"))
            {
                IsWindowsBlue = true;
            }
            else if (OSString.Contains("6.1"))
            {
                IsWindowsBlue = false;
            }
            else
            {
                IsWindowsBlue = false;
            }
        }

        /// <summary>
        /// Handles every message sent to the hidden window. handled is never set and the result is
        /// always IntPtr.Zero, so WPF's own processing still sees every message. The locals start
        /// at id 0, level -1 and type 0 on each call.
        /// </summary>
        private IntPtr MessageProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            uint CurrentPenDeviceId = 0;
            int CurrentPenBatteryLevel = -1;
            int CurrentPenDeviceType = 0;

            try
            {
                switch (msg)
                {
                    case WM_USER_START_PENSETTINGS:
                        // The work is queued through StartCmdLineParamsAsync, so MessageProc
                        // returns before the welcome screen or settings app appears.
                        string releaseversion = cmnUtils.GetAppReleaseVersion();
                        StartCmdLineParamsAsync(releaseversion);
                        break;
                    case WM_USER_PEN_IN_RANGE:
                        penInRange = true;
                        break;
                    case WM_USER_PEN_OUT_OF_RANGE:
                        // CurrentPenDeviceId is still 0 on this path. WritePenValuesAsync
                        // therefore picks the pen from g_currentPenDeviceId, and its write is
                        // queued before penInRange turns false.
                        WritePenValuesAsync(CurrentPenDeviceId);
                        penInRange = false;
                        break;
                    case WM_USER_BARREL_BUTTON_PRESS:
                        // Barrel messages carry the pen id directly in lParam instead of a packet
                        // pointer, and the unchecked cast keeps the 32 bits, so -1 becomes
                        // 4294967295. They only update g_currentPenDeviceId and add no counts.
                        CurrentPenDeviceId = (uint)(int)lParam;
                        g_currentPenDeviceId = CurrentPenDeviceId;
                        break;
                    case WM_USER_BARREL_BUTTON_RELEASE:
                        CurrentPenDeviceId = (uint)(int)lParam;
                        g_currentPenDeviceId = CurrentPenDeviceId;
                        break;
                    case WM_USER_BATTERY_LEVEL_1:
                        // The driver hands over the packet in memory allocated with the COM task
                        // allocator, and this handler owns it. The structure is copied out first,
                        // because after FreeCoTaskMem the pointer must not be read again.
                        BatteryPacket bpkt = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                        DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt.m_penVendorID);
                        Marshal.FreeCoTaskMem(lParam);
                        CurrentPenDeviceId = bpkt.m_penDeviceId;
                        g_currentPenDeviceId = CurrentPenDeviceId;
                        CurrentPenBatteryLevel = 1;
                        CurrentPenDeviceType = bpkt.m_penDeviceType;
                        DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);
                        // Counting comes before the analysis, so this report is part of the sum
                        // that must reach 500.
                        UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        // penLogs only counts levels 1 to 4 while the level-5 flag is set for this
                        // pen, so a pen that has never reported level 5 feeds only
                        // penLogsAllLevel.
                        if (IsLevel5Reported(CurrentPenDeviceId))
                        {
                            UpdateLevel5BatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        }
                        // The intro check uses the type in this packet, while the analysis uses
                        // the type stored when the pen's entry was first created.
                        if (CurrentPenDeviceType == (int)CommonUtils.DeviceType.SCAP)
                        {
                            StartSCAPIntroWindowAsync();
                        }
                        AnalyzeDataAndShowToast(CurrentPenDeviceId);
                        break;
                    // Same steps as the LEVEL_1 case with level 2. Each case copies and frees its
                    // own packet before it uses the values.
                    case WM_USER_BATTERY_LEVEL_2:
                        BatteryPacket bpkt1 = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                        DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt1.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt1.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt1.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt1.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt1.m_penVendorID);
                        Marshal.FreeCoTaskMem(lParam);
                        CurrentPenDeviceId = bpkt1.m_penDeviceId;
                        g_currentPenDeviceId = CurrentPenDeviceId;
                        CurrentPenBatteryLevel = 2;
                        CurrentPenDeviceType = bpkt1.m_penDeviceType;
                        DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);
                        UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        if (IsLevel5Reported(CurrentPenDeviceId))
                        {
                            UpdateLevel5BatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        }
                        if (CurrentPenDeviceType == (int)CommonUtils.DeviceType.SCAP)
                        {
                            StartSCAPIntroWindowAsync();
                        }
                        AnalyzeDataAndShowToast(CurrentPenDeviceId);
                        break;
                    // Same steps as the LEVEL_1 case with level 3.
                    case WM_USER_BATTERY_LEVEL_3:
                        BatteryPacket bpkt2 = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                        DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt2.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt2.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt2.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt2.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt2.m_penVendorID);
                        Marshal.FreeCoTaskMem(lParam);
                        CurrentPenDeviceId = bpkt2.m_penDeviceId;
                        g_currentPenDeviceId = CurrentPenDeviceId;
                        CurrentPenBatteryLevel = 3;
                        CurrentPenDeviceType = bpkt2.m_penDeviceType;
                        DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);
                        UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        if (IsLevel5Reported(CurrentPenDeviceId))
                        {
                            UpdateLevel5BatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        }
                        if (CurrentPenDeviceType == (int)CommonUtils.DeviceType.SCAP)
                        {
                            StartSCAPIntroWindowAsync();
                        }
                        AnalyzeDataAndShowToast(CurrentPenDeviceId);
                        break;
                    // Same steps as the LEVEL_1 case with level 4.
                    case WM_USER_BATTERY_LEVEL_4:
                        BatteryPacket bpkt3 = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                        DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt3.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt3.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt3.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt3.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt3.m_penVendorID);
                        Marshal.FreeCoTaskMem(lParam);
                        CurrentPenDeviceId = bpkt3.m_penDeviceId;
                        g_currentPenDeviceId = CurrentPenDeviceId;
                        CurrentPenBatteryLevel = 4;
                        CurrentPenDeviceType = bpkt3.m_penDeviceType;
                        DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);
                        UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        if (IsLevel5Reported(CurrentPenDeviceId))
                        {
                            UpdateLevel5BatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        }
                        if (CurrentPenDeviceType == (int)CommonUtils.DeviceType.SCAP)
                        {
                            StartSCAPIntroWindowAsync();
                        }
                        AnalyzeDataAndShowToast(CurrentPenDeviceId);
                        break;
                    case WM_USER_BATTERY_LEVEL_5:
                        BatteryPacket bpkt4 = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                        DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt4.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt4.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt4.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt4.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt4.m_penVendorID);
                        Marshal.FreeCoTaskMem(lParam);
                        CurrentPenDeviceId = bpkt4.m_penDeviceId;
                        g_currentPenDeviceId = CurrentPenDeviceId;
                        CurrentPenBatteryLevel = 5;
                        CurrentPenDeviceType = bpkt4.m_penDeviceType;
                        DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);
                        UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        // The first level-5 report for a pen turns on counting in penLogs and
                        // zeroes all five level counts there. From then on, every level for that
                        // pen (1 to 5) is counted in penLogs as well as in penLogsAllLevel, until
                        // the flag is cleared again after a 500-sample check.
                        if (!IsLevel5Reported(CurrentPenDeviceId))
                        {
                            SetLevel5Reported(CurrentPenDeviceId, CurrentPenDeviceType);
                            DebugLog.Instance.OutputDbgString("Battery Level 5 reported first time in this runtime session");
                            DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId);
                            // ResetAllLevelsInDictionary only touches a pen that already has an
                            // entry. SetLevel5Reported creates that entry with one LEVEL5 sample,
                            // so after this call every level key exists and all counts are 0.
                            ResetAllLevelsInDictionary(CurrentPenDeviceId);
                        }
                        else
                        {
                            // Once the flag is already set, a repeated level-5 report is counted
                            // in penLogs like any other level.
                            UpdateLevel5BatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);
                        }
                        if (CurrentPenDeviceType == (int)CommonUtils.DeviceType.SCAP)
                        {
                            StartSCAPIntroWindowAsync();
                        }
                        AnalyzeDataAndShowToast(CurrentPenDeviceId);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the hook goes on handling later messages.
                DebugLog.Instance.OutputDbgString("Windows MessageProc exceptipon" + ex.Message + " " + ex.StackTrace);
                ErrorLog.WriteError("Windows MessageProc exceptipon" + ex.Message + " " + ex.StackTrace);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs after every battery report and chooses one of three paths from the type stored for
        /// the pen. SuperCap pens are judged on penLogsAllLevel and all other pens on penLogs. Each
        /// path waits for 500 counted reports before it decides.
        /// </summary>
        private void AnalyzeDataAndShowToast(uint CurrentPenDeviceId)
        {
            try
            {
                if (IsSuperCapPen(CurrentPenDeviceId, (int)selectLogAccumulator.allLevelLogs))
                {
                    // The decision waits until at least 500 reports have piled up for this pen
                    // across all levels. For example, LEVEL4:320 plus LEVEL1:180 makes 500, and
                    // the check passes.
                    if (IsSampleThresholdAchieved(CurrentPenDeviceId, 500, (int)selectLogAccumulator.allLevelLogs))
                    {
                        // The order of the checks matters. A level-4 majority wins first, then
                        // level 5, then level 1. Levels 2 and 3 never raise a toast and only lead
                        // to the counts being cleared.
                        if (IsLevel4ReportedMax(CurrentPenDeviceId, (int)selectLogAccumulator.allLevelLogs))
                        {
                            // A blocked message returns before the clear at the end of this block,
                            // so the counts keep growing and the same check runs again on the next
                            // report.
                            if (!IsLevel4MsgDisplayAllowed((int)CommonUtils.DeviceType.SCAP))
                            {
                                DebugLog.Instance.OutputDbgString("AnalyzeDataAndShowToast() for SuperCap ==> Level4 Message Display blocked. Returning...");
                                return;
                            }
                            // Because the branches are else-if, a level-4 majority whose message
                            // has already been shown skips the level-5 and level-1 checks and goes
                            // straight to the clear below. Ties go the same way: {LEVEL1:250,
                            // LEVEL4:250} takes the level-4 branch.
                            if (!cmnUtils.IsLevel4MessageDisplayedSCAP(CurrentPenDeviceId))
                            {
                                DebugLog.Instance.OutputDbgString("ShowToastForSuperCap() Called for Level4 Message");
                                ShowToastForSuperCap(CommonConstants.Level4String, CurrentPenDeviceId);
                                // Showing the level-4 message marks Level1 as not displayed, so a
                                // later level-1 majority can notify again.
                                cmnUtils.SetLevelMessageDisplayed(CurrentPenDeviceId, CommonConstants.Level1String, false);
                                return;
                            }
                        }
                        else if (IsLevel5ReportedMax(CurrentPenDeviceId, (int)selectLogAccumulator.allLevelLogs))
                        {
                            if (!IsLevel5MsgDisplayAllowed((int)CommonUtils.DeviceType.SCAP))
                            {
                                DebugLog.Instance.OutputDbgString("AnalyzeDataAndShowToast() for SuperCap ==> Level5 Message Display blocked. Returning...");
                                return;
                            }
                            // Showing the level-5 message leaves the other displayed flags
                            // unchanged. The level-1 branch is where the level-5 flag is cleared
                            // again.
                            if (!cmnUtils.IsLevel5MessageDisplayedSCAP(CurrentPenDeviceId))
                            {
                                DebugLog.Instance.OutputDbgString("ShowToastForSuperCap() Called for Level5 Message");
                                ShowToastForSuperCap(CommonConstants.Level5String, CurrentPenDeviceId);
                                return;
                            }
                        }
                        else if (IsLevel1ReportedMax(CurrentPenDeviceId, (int)selectLogAccumulator.allLevelLogs))
                        {
                            if (!IsLevel1MsgDisplayAllowed((int)CommonUtils.DeviceType.SCAP))
                            {
                                DebugLog.Instance.OutputDbgString("AnalyzeDataAndShowToast() for SuperCap ==> Level1 Message Display blocked. Returning...");
                                return;
                            }
                            // A level-1 message is shown only after a level-4 or level-5 record
                            // exists for this pen. A pen that has only ever been at level 1 gets
                            // no toast.
                            if (!cmnUtils.IsBatteryLevelElementPresent(CurrentPenDeviceId, CommonConstants.Level4String) && !cmnUtils.IsBatteryLevelElementPresent(CurrentPenDeviceId, CommonConstants.Level5String))
                            {
                                return;
                            }
                            // When level 4 has been recorded without level 5, neither inner branch
                            // matches, so no message is shown and the counts are cleared below.
                            if (!cmnUtils.IsBatteryLevelElementPresent(CurrentPenDeviceId, CommonConstants.Level4String) && cmnUtils.IsBatteryLevelElementPresent(CurrentPenDeviceId, CommonConstants.Level5String))
                            {
                                //Level5(milestone) is reported but level4(warning) is not reported at all
                                if (!cmnUtils.IsLevel1MessageDisplayedSCAP(CurrentPenDeviceId))
                                {
                                    DebugLog.Instance.OutputDbgString("ShowToastForSuperCap() Called for Level1 Message");
                                    ShowToastForSuperCap(CommonConstants.Level1String, CurrentPenDeviceId);
                                    // Level5 is marked as not displayed again so that a later
                                    // level-5 majority can notify again.
                                    cmnUtils.SetLevelMessageDisplayed(CurrentPenDeviceId, CommonConstants.Level5String, false);
                                    return;
                                }
                            }
                            else if (cmnUtils.IsBatteryLevelElementPresent(CurrentPenDeviceId, CommonConstants.Level4String) && cmnUtils.IsBatteryLevelElementPresent(CurrentPenDeviceId, CommonConstants.Level5String))
                            {
                                //Level4 (warning) is reported, then level5(milestone) is reported, then only notify level1
                                if (!cmnUtils.IsLevel1MessageDisplayedSCAP(CurrentPenDeviceId))
                                {
                                    DebugLog.Instance.OutputDbgString("ShowToastForSuperCap() Called for Level1 Message");
                                    ShowToastForSuperCap(CommonConstants.Level1String, CurrentPenDeviceId);
                                    // Both Level4 and Level5 are marked as not displayed again, so
                                    // the next drain cycle can warn again.
                                    cmnUtils.SetLevelMessageDisplayed(CurrentPenDeviceId, CommonConstants.Level4String, false);
                                    cmnUtils.SetLevelMessageDisplayed(CurrentPenDeviceId, CommonConstants.Level5String, false);
                                    return;
                                }
                            }
                        }

                        // This point is reached only when no message was shown in this pass. Both
                        // accumulators for the pen are emptied, so the next decision needs another
                        // 500 fresh samples.
                        ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);
                        ClearBatteryLogsDictionary(CurrentPenDeviceId);
                    }
                }
                else if (IsMCUAAAAPen(CurrentPenDeviceId, (int)selectLogAccumulator.level5LogsOnly))
                {
                    // penLogs only holds counts gathered since the pen's last first-level-5 reset,
                    // so this needs 500 reports after that point. Example: {LEVEL4:200,
                    // LEVEL5:300} sums to 500, LEVEL5 holds the maximum, and ShowToast is asked to
                    // notify.
                    if (IsSampleThresholdAchieved(CurrentPenDeviceId, 500, (int)selectLogAccumulator.level5LogsOnly))
                    {
                        // The flag is cleared before the majority test. penLogs then stops
                        // counting this pen until it reports level 5 again, and that report zeroes
                        // the counts once more.
                        ResetLevel5Reported(CurrentPenDeviceId);
                        if (IsLevel5ReportedMax(CurrentPenDeviceId, (int)selectLogAccumulator.level5LogsOnly))
                        {
                            // When the message is blocked, the return skips the clear. The flag is
                            // already off, though, so the counts stay frozen until the next
                            // level-5 report zeroes them and counting starts again.
                            if (!IsLevel5MsgDisplayAllowed((int)CommonUtils.DeviceType.MCU_AAAA))
                            {
                                DebugLog.Instance.OutputDbgString("AnalyzeDataAndShowToast() for MCU-AAAA ==> Level5 Message Display blocked. Returning...");
                                return;
                            }
                            DebugLog.Instance.OutputDbgString("Battery Level 5 is most repeated value. Going to show toast");
                            // ShowToast applies its own interval check, so reaching this line does
                            // not mean that a toast appears.
                            ShowToast(CommonConstants.Level5String, CurrentPenDeviceId);
                        }
                        else
                        {
                            //Not so much repeated battery level 5 values
                            DebugLog.Instance.OutputDbgString("Battery Level 5 is not most repeated value.");
                        }
                        // The pen's counts are cleared whether or not a toast was shown, so every
                        // decision covers one window of at least 500 samples.
                        ClearBatteryLogsDictionary(CurrentPenDeviceId);
                    }
                }
                else
                {
                    // A pen of any other device type follows the same level-5-only rule as
                    // MCU_AAAA.
                    DebugLog.Instance.OutputDbgString("Unrecognized Pen Type Found, Defaulting to MCU_AAAA");
                    // A pen with no penLogs entry, because it has never reported level 5, also
                    // lands here. IsSampleThresholdAchieved returns false for it, so nothing
                    // happens.
                    if (IsSampleThresholdAchieved(CurrentPenDeviceId, 500, (int)selectLogAccumulator.level5LogsOnly))
                    {
                        ResetLevel5Reported(CurrentPenDeviceId);
                        if (IsLevel5ReportedMax(CurrentPenDeviceId, (int)selectLogAccumulator.level5LogsOnly))
                        {
                            if (!IsLevel5MsgDisplayAllowed((int)CommonUtils.DeviceType.MCU_AAAA))
                            {
                                DebugLog.Instance.OutputDbgString("AnalyzeDataAndShowToast() for MCU-AAAA ==> Level5 Message Display blocked. Returning...");
                                return;
                            }
                            DebugLog.Instance.OutputDbgString("Battery Level 5 is most repeated value. Going to show toast");
                            ShowToast(CommonConstants.Level5String, CurrentPenDeviceId);
                        }
                        else
                        {
                            //Not so much repeated battery level 5 values
                            DebugLog.Instance.OutputDbgString("Battery Level 5 is not most repeated value.");
                        }
                        ClearBatteryLogsDictionary(CurrentPenDeviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("AnalyzeDataAndShowToast Exception" + ex.Message + " " + ex.StackTrace);
                ErrorLog.WriteError("AnalyzeDataAndShowToast Exception" + ex.Message + " " + ex.StackTrace);
            }
        }

        private void ShowTrayNotification(int PenType, string level)
        {
            try
            {
                if (notifyIcon == null)
                {
                    notifyIcon = new System.Windows.Forms.NotifyIcon();
                }

                notifyIcon.Icon = System.Drawing.SystemIcons.Information;
                notifyIcon.BalloonTipTitle = GetLowBatteryMsgTitle(PenType, level);
                notifyIcon.BalloonTipText = GetLowBatteryMsgBody(PenType, level);
                notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                // This assignment replaces the system icon set above, so the tray shows the app's
                // gray pen logo.
                notifyIcon.Icon = Properties.Resources.pen_battery_logo_gray;
                // The balloon opens the battery replace help only for pens other than SuperCap.
                if (PenType != (int)CommonUtils.DeviceType.SCAP)
                {
                    notifyIcon.BalloonTipClicked -= notifyIcon_BalloonTipClicked;
                    notifyIcon.BalloonTipClicked += new System.EventHandler(notifyIcon_BalloonTipClicked);
                }
                notifyIcon.Visible = true;
                notifyIcon.ShowBalloonTip(balloonDisplayTime);               
                // After 10 seconds the icon is disposed and recreated on the next balloon. The
                // handler is removed before it is added, so a click opens one help window.
                UpdateTrayBalloonHideTimer(10*1000);
                DebugLog.Instance.OutputDbgString("Battery Level Tray notification message displayed");

            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("Exception in ShowTrayNotification : " + ex.Message);
                ErrorLog.WriteError("Exception in ShowTrayNotification : " + ex.Message);
            }
        }

        /// <summary>
        /// Each click opens a new help window. Dispatcher.Invoke creates it on the window's UI
        /// thread, whatever thread raised the click.
        /// </summary>
        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                PenBatteryReplaceHelp penhelp = new PenBatteryReplaceHelp();
                penhelp.Show();
            });
        }

        /// <summary>
        /// Fills the ToastText02 template, which has two text elements: the first gets the title
        /// and the second the body. A notifier is created for the machine-specific app id on every
        /// call, and the toast is shown through it.
        /// </summary>
        private void ShowToastNotification(int PenType, string level)
        {
            try
            {
                // A previous toast is hidden first, so at most one toast from this app stays on
                // screen.
                if (m_ToastNotifier != null && m_toast != null)
                {
                    m_ToastNotifier.Hide(m_toast);
                }
                XmlDocument doc = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);

                XmlNodeList textNodes = doc.GetElementsByTagName("text");
                if (textNodes.Length >= 1)
                {
                    string msgTitle = GetLowBatteryMsgTitle(PenType, level);
                    string msgBody = GetLowBatteryMsgBody(PenType, level);
                    textNodes[0].AppendChild(doc.CreateTextNode(msgTitle));
                    textNodes[1].AppendChild(doc.CreateTextNode(msgBody));
                }

                // A new ToastNotification is built for every message. It replaces m_toast, which
                // the next call will hide.
                m_toast = new ToastNotification(doc);
                // The help window opens from a toast only for pens other than SuperCap.
                if (PenType != (int)CommonUtils.DeviceType.SCAP)
                {
                    m_toast.Activated += ToastActivated;
                }
                // Show failures are reported only through this event, and its handler writes them
                // to the error log.
                m_toast.Failed += ToastFailed;

                // The toast notifier id depends on the machine maker.
                string ToastNotifierAppId = isCaltetixMachine ? "CALTETIX.PenBatteryIndicator" : "Evritra.PenBatteryIndicator";
                m_ToastNotifier = ToastNotificationManager.CreateToastNotifier(ToastNotifierAppId);

                m_ToastNotifier.Show(m_toast);
                
                DebugLog.Instance.OutputDbgString("Battery Level Toast notification message displayed");
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("Exception in ShowToastNotification : " + ex.Message);
                ErrorLog.WriteError("Exception in ShowToastNotification : " + ex.Message);
            }
        }

        /// <summary>
        /// Runs when the user clicks the toast. The dispatcher creates the help window on the UI
        /// thread.
        /// </summary>
        void ToastActivated(ToastNotification sender, object e)
        {
            this.Dispatcher.Invoke(() =>
            {
                PenBatteryReplaceHelp penhelp = new PenBatteryReplaceHelp();
                penhelp.Show();
            });
        }

        private void ToastDismissed(ToastNotification sender, ToastDismissedEventArgs e)
        {
            string outputText = "";

            switch (e.Reason)
            {
                case ToastDismissalReason.ApplicationHidden:
                    outputText = "The app hid the toast using ToastNotifier.Hide";
                    break;
                case ToastDismissalReason.UserCanceled:
                    outputText = "The user dismissed the toast";
                    break;
                case ToastDismissalReason.TimedOut:
                    outputText = "The toast has timed out";
                    break;
            }

            this.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(outputText);
            });
        }

        /// <summary>
        /// ErrorCode is an Exception, so its HResult, message and stack trace are logged. The write
        /// is dispatched to the UI thread.
        /// </summary>
        private void ToastFailed(ToastNotification sender, ToastFailedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                ErrorLog.WriteError("The toast encountered an error." + e.ErrorCode.HResult + " " + e.ErrorCode.Message + " " + e.ErrorCode.StackTrace);
            });
        }

        /// <summary>
        /// Only MCU_AAAA and SCAP pens get a title. MCU_HID and any other type give an empty
        /// string, and the level never changes the title.
        /// </summary>
        private string GetLowBatteryMsgTitle(int PenType, string level)
        {
            CommonUtils.DeviceType currPenType = (CommonUtils.DeviceType)PenType;
            switch (currPenType)
            {
                case CommonUtils.DeviceType.MCU_AAAA:
                    return ResourceHelper.Instance.GetMachineSpecificString("Message_BalloonDisplayTitle", this.isCaltetixMachine);
                case CommonUtils.DeviceType.MCU_HID:
                    break;
                case CommonUtils.DeviceType.SCAP:
                    return ResourceHelper.Instance.GetMachineSpecificString("Message_BalloonDisplayTitle_SCAP", this.isCaltetixMachine);
                default:
                    break;
            }
            return string.Empty;
        }

        /// <summary>
        /// The resource key is a fixed prefix plus level in upper case, so each level needs its own
        /// string under that upper-case name. MCU_HID and other types return an empty body, as with
        /// the title.
        /// </summary>
        private string GetLowBatteryMsgBody(int PenType, string level)
        {
            CommonUtils.DeviceType currPenType = (CommonUtils.DeviceType)PenType;
            switch (currPenType)
            {
                case CommonUtils.DeviceType.MCU_AAAA:
                    return ResourceHelper.Instance.GetMachineSpecificString("Message_BalloonDisplayMsgBody_"+ level.ToUpper(), this.isCaltetixMachine);
                case CommonUtils.DeviceType.MCU_HID:
                    break;
                case CommonUtils.DeviceType.SCAP:
                    return ResourceHelper.Instance.GetMachineSpecificString("Message_BalloonDisplayMsgBody_SCAP_" + level.ToUpper(), this.isCaltetixMachine);
                default:
                    break;
            }
            return string.Empty;
        }

        /// <summary>
        /// Shows the SuperCap message as a toast or a balloon, then records the time for this pen
        /// and level.
        /// </summary>
        private void ShowToastForSuperCap(string level, uint CurrentPenDeviceId)
        {
            DateTime nDisplayNow;

            nDisplayNow = DateTime.Now;

            try
            {
                if (IsWindowsBlue)
                {
                    ShowToastNotification((int)CommonUtils.DeviceType.SCAP, level);
                }
                else
                {
                    ShowTrayNotification((int)CommonUtils.DeviceType.SCAP, level);
                }
                // The SuperCap path has no interval gate here. Repeats are limited only by the
                // displayed-message flags checked in AnalyzeDataAndShowToast.
                cmnUtils.SetLatestUserNotifyTime(CurrentPenDeviceId, level);

            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("ShowToast exceptipon" + ex.Message + " " + ex.StackTrace);
                ErrorLog.WriteError("ShowToast exceptipon" + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Applies the notify interval before showing a level message. The type is fixed to
        /// MCU_AAAA, so unrecognised pens that reach this method get the same text.
        /// </summary>
        private void ShowToast(string level, uint CurrentPenDeviceId)
        {

            DateTime nDisplayNow;
            long lastNotifyTicks = 0;
            long currTicks;
            int userNotifyInterval = (1 * 24 * 60);

            nDisplayNow = DateTime.Now;

            try
            {
                userNotifyInterval = cmnUtils.GetUserNotifyInterval();

                //Timestamps
                cmnUtils.GetLastUserNotifyTime(CurrentPenDeviceId, level);
                // If the stored time is 0 ticks, the span is about two thousand years and every
                // check below passes.
                lastNotifyTicks = cmnUtils.GetLastUserNotifyTimeTicks();

                //Diff
                currTicks = DateTime.Now.Ticks - lastNotifyTicks;
                // A negative span, which happens when the stored time is later than now, is also
                // <= 60 seconds and blocks the toast.
                TimeSpan nSpan = new TimeSpan(currTicks);
                // A notification shown within the last 60 seconds is never repeated, whatever the
                // configured interval.
                if (nSpan.TotalSeconds <= 60)
                {
                    return;
                }
                if (nSpan.TotalMinutes == 0)
                {
                    return;
                }

                // The interval is in minutes. The fallback of 1 * 24 * 60 = 1440 means at most one
                // level-5 toast per day for each pen and level, unless the settings give another
                // value.
                if (nSpan.TotalMinutes < userNotifyInterval)
                {
                    // Example: with an interval of 1440 and a last toast 1000 minutes ago, 1000 <
                    // 1440, so nothing is shown and the stored time stays as it was.
                    return;
                }
                else
                {
                    mDisplayCount++;
                    nTickCount = Environment.TickCount;

                    if (IsWindowsBlue)
                    {
                        ShowToastNotification((int)CommonUtils.DeviceType.MCU_AAAA, level);
                    }
                    else
                    {
                        ShowTrayNotification((int)CommonUtils.DeviceType.MCU_AAAA, level);
                    }
                    // The notify time is stored only after a toast or balloon has been requested,
                    // so a blocked attempt does not restart the wait.
                    cmnUtils.SetLatestUserNotifyTime(CurrentPenDeviceId, level);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("ShowToast exceptipon" + ex.Message + " " + ex.StackTrace);
                ErrorLog.WriteError("ShowToast exceptipon" + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Example: an interval of 1440 and a last update 30 minutes ago give 30 &lt;= 1440, so the
        /// result is true.
        /// </summary>
        private bool IsUpdatedAfterLastLogging(int BatteryStatusLoggingInterval, long lastUpdated)
        {
            bool ret = false;
            DateTime nDisplayNow = DateTime.Now;
            long currTicks = nDisplayNow.Ticks - lastUpdated;
            TimeSpan nSpan = new TimeSpan(currTicks);
            // The result is true when the pen was updated within the last
            // BatteryStatusLoggingInterval minutes. A lastUpdatedTicks of 0, set after clearing,
            // gives a span of about two thousand years, so that pen is skipped.
            if (nSpan.TotalMinutes <= BatteryStatusLoggingInterval)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Writes one CSV row for each recently updated pen, then resets that pen's all-level
        /// counts. These are the same counts the SuperCap decision sums, so a local logging pass
        /// also restarts its 500-sample wait.
        /// </summary>
        private string LogLocalBatteryStatus(int BatteryStatusLoggingInterval)
        {
            string batteryLevel = string.Empty;
            string batteryValue = string.Empty;

            try
            {
                foreach (LogAccumulator penLog in penLogsAllLevel)
                {
                    // Only pens that received reports since their last local write are logged. The
                    // others are left unchanged.
                    if (IsUpdatedAfterLastLogging(BatteryStatusLoggingInterval, penLog.lastUpdatedTicks))
                    {
                        batteryLevel = GetProminentBatteryLevel(penLog.PenDeviceId, (int)selectLogAccumulator.allLevelLogs);
                        batteryValue = GetBatteryValueForBatteryLevel(batteryLevel);

                        List<string> rowitems = new List<string>();
                        // The row holds the pen id, the local time, the level name and the fixed
                        // value for that level. A pen whose counts are empty writes an empty level
                        // and value.
                        rowitems.Add(Convert.ToString(penLog.PenDeviceId));
                        rowitems.Add(DateTime.Now.ToString());
                        rowitems.Add(batteryLevel);
                        rowitems.Add(batteryValue);

                        //Log to csv file for release-1
                        LogValues(rowitems, programDataDir + CommonUtils.m_dirPathSeparator + Convert.ToString(penLog.PenDeviceId) + CommonUtils.m_usageLogFileNameSuffix);

                        // Resetting the timestamp and clearing the counts make each CSV row cover
                        // only the reports since the previous row.
                        penLog.lastUpdatedTicks = 0;
                        if (penLog.dictBatteryLevelTracker != null)
                        {
                            penLog.dictBatteryLevelTracker.Clear();
                        }

                        DebugLog.Instance.OutputDbgString("Local battery status Logged successfully for PenId = " + penLog.PenDeviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("Exception in LogLocalBatteryStatus : " + ex.Message + " " + ex.StackTrace);
                ErrorLog.WriteError("Exception in LogLocalBatteryStatus : " + ex.Message + " " + ex.StackTrace);
            }
            // Only the level of the last pen logged in the loop is returned. It is "" when no pen
            // qualified.
            return batteryLevel;
        }

        /// <summary>
        /// Sends one metrics entry for each pen in penLogs whose last update falls within the
        /// interval. Nothing is cleared afterwards, so this pass leaves the decision counts
        /// untouched. A pen that has never reported level 5 has no penLogs entry and is not sent.
        /// </summary>
        private string LogBatteryStatus(int BatteryStatusLoggingInterval)
        {
            string batteryLevel = string.Empty;
            string batteryValue = string.Empty;

            MetricsHelper mtrx = new MetricsHelper();

            try
            {
                foreach (LogAccumulator penLog in penLogs)
                {
                    if (IsUpdatedAfterLastLogging(BatteryStatusLoggingInterval, penLog.lastUpdatedTicks))
                    {
                        // The level is taken from penLogsAllLevel even though the loop walks
                        // penLogs, so the metric reflects every reported level for pens present in
                        // penLogs.
                        batteryLevel = GetProminentBatteryLevel(penLog.PenDeviceId, (int)selectLogAccumulator.allLevelLogs);
                        batteryValue = GetBatteryValueForBatteryLevel(batteryLevel);
                        mtrx.LogDailyBatteryStatus(Convert.ToString(penLog.PenDeviceId), batteryLevel, batteryValue);

                        DebugLog.Instance.OutputDbgString("Logged metrics successfully for PenId = " + penLog.PenDeviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in LogBatteryStatus : " + ex.Message + " " + ex.StackTrace);
            }

            return batteryLevel;
        }

        /// <summary>
        /// Runs on each metrics timer tick. It checks the time since the last stored metrics log,
        /// logs when the interval has passed, and reschedules the timer before every return.
        /// </summary>
        private void DecideAndLogBatteryStatus(uint CurrentPenDeviceId)
        {
            // Pen id 0 means no pen has reported yet. The check is retried in 5 minutes (300,000
            // ms) instead of using the configured interval.
            if (CurrentPenDeviceId == 0)
            {
                DebugLog.Instance.OutputDbgString("DecideAndLogBatteryStatus ==> CurrentPenDeviceId is 0");
                UpdateMetricsLogTimer(5 * 60 * 1000);//5 min
                return;
            }
            DateTime nDisplayNow;
            long lastLogTicks = 0;
            long currTicks;
            int userMetricsLogInterval = (1 * 24 * 60);

            nDisplayNow = DateTime.Now;

            try
            {
                MetricsHelper mtrx = new MetricsHelper();

                //Logging time settings
                userMetricsLogInterval = cmnUtils.GetMetricsLogsInterval((int)CommonUtils.LogAccessType.METRICS);

                //Timestamps
                cmnUtils.GetLastBatteryStatusLogTime();
                // The stored time is saved by SetLatestBatteryLog only after a logging pass, so it
                // marks the last pass, not the last pen report.
                lastLogTicks = cmnUtils.GetLastBatteryStatusLogTimeTicks();

                //Log Diff
                currTicks = DateTime.Now.Ticks - lastLogTicks;
                TimeSpan nSpan = new TimeSpan(currTicks);

                // Every early return reschedules the timer, because the Elapsed handler has
                // stopped it. Any path that returned without rescheduling would end metrics
                // logging for the rest of the session.
                if (nSpan.TotalSeconds <= 60)
                {
                    // The interval is converted from minutes to milliseconds. For example, 1440
                    // gives 1440 * 60 * 1000 = 86,400,000 ms.
                    UpdateMetricsLogTimer(userMetricsLogInterval * 60 * 1000);
                    return;
                }
                if (nSpan.TotalMinutes == 0)
                {
                    UpdateMetricsLogTimer(userMetricsLogInterval * 60 * 1000);
                    return;
                }

                // Example: an interval of 1440 and a last log 600 minutes ago give 600 < 1440, so
                // nothing is logged. The timer is set to the full 86,400,000 ms again, not to the
                // remaining 840 minutes.
                if (nSpan.TotalMinutes < userMetricsLogInterval)
                {
                    UpdateMetricsLogTimer(userMetricsLogInterval * 60 * 1000);
                    return;
                }
                else
                {
                    mDisplayCount++;
                    DebugLog.Instance.OutputDbgString("Everything passed. Going to log the current battery status.");
                    nTickCount = Environment.TickCount;

                    //Log the battery status now
                    string batteryLevel = LogBatteryStatus(userMetricsLogInterval);

                    // The persisted log time is what the 60-second and interval checks above
                    // compare against on the next timer tick.
                    cmnUtils.SetLatestBatteryLog(CurrentPenDeviceId, batteryLevel);

                    UpdateMetricsLogTimer(userMetricsLogInterval * 60 * 1000);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("DecideAndLogBatteryStatus exception" + ex.Message + " " + ex.StackTrace);
                // The Elapsed handler stopped the timer, so retry in 5 minutes.
                UpdateMetricsLogTimer(5 * 60 * 1000);
            }
        }

        /// <summary>
        /// Uses the same gate and rescheduling as the metrics path, but with the LOCAL interval and
        /// the last local log time.
        /// </summary>
        private void DecideAndUpdateLocalBatteryLog(uint CurrentPenDeviceId)
        {
            // As for metrics, pen id 0 only reschedules a retry in 5 minutes.
            if (CurrentPenDeviceId == 0)
            {
                DebugLog.Instance.OutputDbgString("DecideAndUpdateLocalBatteryLog() ==> CurrentPenDeviceId is 0");
                UpdateLocalBatteryLogTimer(5 * 60 * 1000);//5 min
                return;
            }
            DateTime nDisplayNow;
            long lastLogTicks = 0;
            long currTicks;
            int userLocalLogInterval = (1 * 24 * 60);

            nDisplayNow = DateTime.Now;

            try
            {
                //Logging time settings
                userLocalLogInterval = cmnUtils.GetMetricsLogsInterval((int)CommonUtils.LogAccessType.LOCAL);

                //Timestamps
                lastLogTicks = cmnUtils.GetLastLocalBatteryStatusLogTimeTicks();

                //Log Diff
                currTicks = DateTime.Now.Ticks - lastLogTicks;
                // The stored time comes from SetLatestLocalBatteryLogTime at the end of each local
                // logging pass.
                TimeSpan nSpan = new TimeSpan(currTicks);

                // Every early return reschedules the local logging timer, because the Elapsed
                // handler has stopped it.
                if (nSpan.TotalSeconds <= 60)
                {
                    UpdateLocalBatteryLogTimer(userLocalLogInterval * 60 * 1000);
                    return;
                }
                if (nSpan.TotalMinutes == 0)
                {
                    UpdateLocalBatteryLogTimer(userLocalLogInterval * 60 * 1000);
                    return;
                }

                // Example: an interval of 60 and a last local log 61 minutes ago pass this check,
                // and every pen updated within the last 60 minutes gets a row.
                if (nSpan.TotalMinutes < userLocalLogInterval)
                {
                    UpdateLocalBatteryLogTimer(userLocalLogInterval * 60 * 1000);
                    return;
                }
                else
                {
                    mDisplayCount++;
                    nTickCount = Environment.TickCount;

                    //Log the battery status now
                    string batteryLevel = LogLocalBatteryStatus(userLocalLogInterval);

                    //Update the latest batteryLevel
                    cmnUtils.SetLatestLocalBatteryLogTime(CurrentPenDeviceId, batteryLevel);

                    UpdateLocalBatteryLogTimer(userLocalLogInterval * 60 * 1000);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("DecideAndLogBatteryStatus exception" + ex.Message + " " + ex.StackTrace);
                UpdateLocalBatteryLogTimer(5 * 60 * 1000);
            }
        }

        private string GetProminentBatteryLevel(uint CurrentPenDeviceId, int selectLogAc)
        {
            // The checks run from LEVEL1 to LEVEL5, so a tie is settled in favour of the lower
            // level number. For example, {LEVEL2:40, LEVEL4:40} returns "LEVEL2". If the pen has
            // no entry, or its dictionary is empty, the result is "".
            if (IsLevel1ReportedMax(CurrentPenDeviceId, selectLogAc))
            {
                return "LEVEL1";
            }
            else if (IsLevel2ReportedMax(CurrentPenDeviceId, selectLogAc))
            {
                return "LEVEL2";
            }
            else if (IsLevel3ReportedMax(CurrentPenDeviceId, selectLogAc))
            {
                return "LEVEL3";
            }
            else if (IsLevel4ReportedMax(CurrentPenDeviceId, selectLogAc))
            {
                return "LEVEL4";
            }
            else if (IsLevel5ReportedMax(CurrentPenDeviceId, selectLogAc))
            {
                return "LEVEL5";
            }
            return "";
        }

        private string GetBatteryValueForBatteryLevel(string batteryLevel)
        {
            switch (batteryLevel)
            {
                // Fixed values are sent with each level. LEVEL1 is 255, and each following level
                // halves it, down to LEVEL5 at 16. An unknown level gives "".
                case "LEVEL1":
                    return "255";
                case "LEVEL2":
                    return "128";
                case "LEVEL3":
                    return "64";
                case "LEVEL4":
                    return "32";
                case "LEVEL5":
                    return "16";
                default:
                    return "";
            }
        }

        private void UpdateAllLevelBatteryLogs(uint CurrentPenDeviceId, int CurrentPenBatteryLevel, int CurrentPenDeviceType)
        {
            // Only levels 0 to 5 and non-zero pen ids are counted. Level 0 is accepted and counted
            // under "LEVEL0".
            if (CurrentPenDeviceId == 0 || CurrentPenBatteryLevel < 0 || CurrentPenBatteryLevel > 5)
            {
                DebugLog.Instance.OutputDbgString("UpdateAllLevelBatteryLogs - Incorrect parameters. Returning.");
                return;
            }

            if (penLogsAllLevel == null)
            {
                DebugLog.Instance.OutputDbgString("UpdateAllLevelBatteryLogs- penLogsAllLevel Null. Returning.");
                return;
            }

            try
            {
                if (penLogsAllLevel.Contains(CurrentPenDeviceId))
                {
                    LogAccumulator logs = penLogsAllLevel[CurrentPenDeviceId];

                    // A count starts at 1 the first time a level appears for the pen and goes up
                    // by one with each later report.
                    if(logs.dictBatteryLevelTracker.ContainsKey(GetBatteryLevelString(CurrentPenBatteryLevel)))
                    {
                        logs.dictBatteryLevelTracker[GetBatteryLevelString(CurrentPenBatteryLevel)]++;
                    }else
                    {
                        logs.dictBatteryLevelTracker.Add(GetBatteryLevelString(CurrentPenBatteryLevel), 1);
                    }

                    // lastUpdatedTicks drives the logging-window check, and
                    // IsUpdatedAfterLastWrite drives the write on pen-out-of-range. Both must be
                    // set on every sample.
                    logs.lastUpdatedTicks = System.DateTime.Now.Ticks;
                    logs.IsUpdatedAfterLastWrite = true;
                }
                else
                {
                    //Pen entry not present so create a new dict entry in penLogs              
                    LogAccumulator penlog = new LogAccumulator();
                    penlog.PenDeviceId = CurrentPenDeviceId;
                    // The device type is recorded only when the entry is created. Later packets
                    // with a different type for the same id do not change how the pen is
                    // classified.
                    penlog.ActivePenDeviceType = CurrentPenDeviceType;
                    penlog.IsLevel5Reported = false;
                    penlog.IsUpdatedAfterLastWrite = true;

                    penlog.lastUpdatedTicks = System.DateTime.Now.Ticks;
                    penlog.dictBatteryLevelTracker = new Dictionary<string, int>();
                    penlog.dictBatteryLevelTracker.Add(GetBatteryLevelString(CurrentPenBatteryLevel), 1);

                    penLogsAllLevel.Add(penlog);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in UpdateAllLevelBatteryLogs : " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Counts in the same way as UpdateAllLevelBatteryLogs, but into penLogs. A new entry
        /// starts with IsLevel5Reported false, and SetLevel5Reported sets it right after creating
        /// one. The type stored here is the one IsMCUAAAAPen later tests.
        /// </summary>
        private void UpdateLevel5BatteryLogs(uint CurrentPenDeviceId, int CurrentPenBatteryLevel, int CurrentPenDeviceType)
        {
            if (CurrentPenDeviceId == 0 || CurrentPenBatteryLevel < 0 || CurrentPenBatteryLevel > 5)
            {
                DebugLog.Instance.OutputDbgString("UpdateLevel5BatteryLogs - Incorrect parameters. Returning.");
                return;
            }

            if (penLogs == null)
            {
                DebugLog.Instance.OutputDbgString("UpdateLevel5BatteryLogs - PenLogs Null. Returning.");
                return;
            }

            try
            {
                if (penLogs.Contains(CurrentPenDeviceId))
                {
                    LogAccumulator logs = penLogs[CurrentPenDeviceId];

                    if (logs.dictBatteryLevelTracker.ContainsKey(GetBatteryLevelString(CurrentPenBatteryLevel)))
                    {
                        logs.dictBatteryLevelTracker[GetBatteryLevelString(CurrentPenBatteryLevel)]++;
                    }
                    else
                    {
                        logs.dictBatteryLevelTracker.Add(GetBatteryLevelString(CurrentPenBatteryLevel), 1);
                    }

                    logs.lastUpdatedTicks = System.DateTime.Now.Ticks;
                    logs.IsUpdatedAfterLastWrite = true;
                }
                else
                {
                    //Pen entry not present so create a new dict entry in penLogs              
                    LogAccumulator penlog = new LogAccumulator();
                    penlog.PenDeviceId = CurrentPenDeviceId;
                    penlog.ActivePenDeviceType = CurrentPenDeviceType;
                    penlog.IsLevel5Reported = false;
                    penlog.IsUpdatedAfterLastWrite = true;

                    penlog.lastUpdatedTicks = System.DateTime.Now.Ticks;
                    penlog.dictBatteryLevelTracker = new Dictionary<string, int>();
                    penlog.dictBatteryLevelTracker.Add(GetBatteryLevelString(CurrentPenBatteryLevel), 1);

                    penLogs.Add(penlog);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("UpdateLevel5BatteryLogs - Exception in UpdateLevel5BatteryLogs : " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Keeps the entry, its type and its level-5 flag, and empties only the counts. Setting
        /// lastUpdatedTicks to 0 keeps the pen out of the next logging pass until it reports again.
        /// </summary>
        private void ClearBatteryLogsDictionary(uint CurrentPenDeviceId)
        {
            if (penLogs == null) return;

            if (penLogs.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = penLogs[CurrentPenDeviceId];
                logs.lastUpdatedTicks = 0;
                logs.dictBatteryLevelTracker.Clear();
            }
        }

        /// <summary>
        /// Does the same as ClearBatteryLogsDictionary, for penLogsAllLevel. Local logging, the pen
        /// records and the SuperCap decision then all start again from empty counts.
        /// </summary>
        private void ClearAllLevelBatteryLogsDictionary(uint CurrentPenDeviceId)
        {
            if (penLogsAllLevel == null) return;

            if (penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = penLogsAllLevel[CurrentPenDeviceId];
                logs.lastUpdatedTicks = 0;
                logs.dictBatteryLevelTracker.Clear();
            }
        }

        private void DeleteBatteryLogs(uint CurrentPenDeviceId)
        {
            if (penLogs == null) return;

            if (penLogs.Contains(CurrentPenDeviceId))
            {
                penLogs.Remove(CurrentPenDeviceId);
            }
        }

        /// <summary>
        /// An unknown pen counts as not reported, so its level 1 to 4 reports skip penLogs
        /// entirely.
        /// </summary>
        private bool IsLevel5Reported(uint CurrentPenDeviceId)
        {
            if (penLogs == null) return false;

            if (penLogs.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = penLogs[CurrentPenDeviceId];
                return logs.IsLevel5Reported;
            }
            return false;
        }

        private void SetLevel5Reported(uint CurrentPenDeviceId, int CurrentPenDeviceType)
        {
            if (penLogs == null) return;
            if (penLogs.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = penLogs[CurrentPenDeviceId];
                logs.IsLevel5Reported = true;
            }
            else
            {
                // If the pen has no level-5 entry yet, one is created holding a single LEVEL5
                // sample before the flag is set. The lookup that follows depends on that entry
                // existing.
                UpdateLevel5BatteryLogs(CurrentPenDeviceId, (int)CommonUtils.BatteryLevels.LEVEL5, CurrentPenDeviceType); //Already battery level 5, so send 5
                LogAccumulator logs = penLogs[CurrentPenDeviceId];
                logs.IsLevel5Reported = true;
            }
        }

        /// <summary>
        /// Only the flag changes. The counts stay until they are cleared, or zeroed by the next
        /// first level-5 report.
        /// </summary>
        private void ResetLevel5Reported(uint CurrentPenDeviceId)
        {
            if (penLogs == null) return;
            if (penLogs.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = penLogs[CurrentPenDeviceId];
                logs.IsLevel5Reported = false;
            }
        }

        /// <summary>
        /// Assigning through the indexer adds any missing key, so all five level keys exist
        /// afterwards with 0. A LEVEL0 count, if present, is not reset and still takes part in Sum
        /// and Max.
        /// </summary>
        private void ResetAllLevelsInDictionary(uint CurrentPenDeviceId)
        {
            if (penLogs == null) return;

            if (penLogs.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = penLogs[CurrentPenDeviceId];
                logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL1)] = 0;
                logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL2)] = 0;
                logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL3)] = 0;
                logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL4)] = 0;
                logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL5)] = 0;
            }
        }

        /// <summary>
        /// A missing pen returns false, and an empty dictionary sums to 0, which fails any positive
        /// threshold.
        /// </summary>
        private bool IsSampleThresholdAchieved(uint CurrentPenDeviceId, int SamplesThreshold, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = logCollection[CurrentPenDeviceId];
                // The threshold is compared with the sum of all level counts, not with any single
                // level. Keys reset to 0 still appear in the sum, but they add nothing to it.
                if(penLog.dictBatteryLevelTracker.Values.Sum() >= SamplesThreshold)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        private int GetReportedLevelNumbers(uint CurrentPenDeviceId, int PenBatteryLevel)
        {
            if (penLogs == null) return 0;
            if (penLogs.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = penLogs[CurrentPenDeviceId];
                // The indexer throws KeyNotFoundException when this level has never been counted
                // for the pen.
                return logs.dictBatteryLevelTracker[GetBatteryLevelString(PenBatteryLevel)];
            }
            else return 0;
        }

        private bool IsLevel5ReportedMax(uint CurrentPenDeviceId, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                // The ContainsKey check below also keeps Values.Max() from running on an empty
                // dictionary, where it would throw InvalidOperationException.
                LogAccumulator logs = logCollection[CurrentPenDeviceId];
                // A level never reported for this pen is not the most reported, even when the
                // dictionary is empty.
                if(!logs.dictBatteryLevelTracker.ContainsKey(GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL5)))
                {
                    return false;
                }
                // Values.Max() is compared by equality, so a level that ties with another for the
                // top count also counts as most reported. For example, {LEVEL1:3, LEVEL5:3} makes
                // both IsLevel1ReportedMax and IsLevel5ReportedMax return true.
                if (logs.dictBatteryLevelTracker.Values.Max() == logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL5)])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as IsLevel5ReportedMax, for the LEVEL4 key. With zeroed keys, {LEVEL4:0,
        /// LEVEL5:0} makes both methods true, because 0 equals the maximum.
        /// </summary>
        private bool IsLevel4ReportedMax(uint CurrentPenDeviceId, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = logCollection[CurrentPenDeviceId];
                if (!logs.dictBatteryLevelTracker.ContainsKey(GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL4)))
                {
                    return false;
                }
                if (logs.dictBatteryLevelTracker.Values.Max() == logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL4)])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test for the LEVEL3 key. Among the decisions, only GetProminentBatteryLevel asks
        /// for it.
        /// </summary>
        private bool IsLevel3ReportedMax(uint CurrentPenDeviceId, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = logCollection[CurrentPenDeviceId];
                if (!logs.dictBatteryLevelTracker.ContainsKey(GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL3)))
                {
                    return false;
                }
                if (logs.dictBatteryLevelTracker.Values.Max() == logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL3)])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test for the LEVEL2 key. Among the decisions, only GetProminentBatteryLevel asks
        /// for it.
        /// </summary>
        private bool IsLevel2ReportedMax(uint CurrentPenDeviceId, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = logCollection[CurrentPenDeviceId];
                if (!logs.dictBatteryLevelTracker.ContainsKey(GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL2)))
                {
                    return false;
                }
                if (logs.dictBatteryLevelTracker.Values.Max() == logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL2)])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test for the LEVEL1 key. AnalyzeDataAndShowToast checks it last among the SuperCap
        /// levels, while GetProminentBatteryLevel checks it first.
        /// </summary>
        private bool IsLevel1ReportedMax(uint CurrentPenDeviceId, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = logCollection[CurrentPenDeviceId];
                if (!logs.dictBatteryLevelTracker.ContainsKey(GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL1)))
                {
                    return false;
                }
                if (logs.dictBatteryLevelTracker.Values.Max() == logs.dictBatteryLevelTracker[GetBatteryLevelString((int)CommonUtils.BatteryLevels.LEVEL1)])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        private bool IsSuperCapPen(uint CurrentPenDeviceId, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = logCollection[CurrentPenDeviceId];
                // The classification uses the type stored when the pen's first entry was created.
                if (logs.ActivePenDeviceType == (int)CommonUtils.DeviceType.SCAP) return true;
                else return false;
            }
            return false;
        }

        /// <summary>
        /// Reads the type stored in the chosen collection. AnalyzeDataAndShowToast asks penLogs,
        /// whose entry records the type from the packet that created it.
        /// </summary>
        private bool IsMCUAAAAPen(uint CurrentPenDeviceId, int selectLogAc)
        {
            LogAccumulatorCollection<UInt32, LogAccumulator> logCollection = null;
            switch (selectLogAc)
            {
                case (int)selectLogAccumulator.level5LogsOnly:
                    logCollection = penLogs;
                    break;
                case (int)selectLogAccumulator.allLevelLogs:
                    logCollection = penLogsAllLevel;
                    break;
            }

            if (logCollection == null) return false;

            if (logCollection.Contains(CurrentPenDeviceId))
            {
                LogAccumulator logs = logCollection[CurrentPenDeviceId];
                if (logs.ActivePenDeviceType == (int)CommonUtils.DeviceType.MCU_AAAA) return true;
                else return false;
            }
            return false;
        }

        /// <summary>
        /// Each of these helpers asks CommonUtils whether messages of that level are allowed for
        /// the pen type. A false answer makes AnalyzeDataAndShowToast return before showing or
        /// clearing anything.
        /// </summary>
        private bool IsLevel5MsgDisplayAllowed(int PenType)
        {
            return cmnUtils.IsLevelMsgDisplayAllowed(PenType, CommonConstants.Level5String);
        }
        private bool IsLevel4MsgDisplayAllowed(int PenType)
        {
            return cmnUtils.IsLevelMsgDisplayAllowed(PenType, CommonConstants.Level4String);
        }
        private bool IsLevel1MsgDisplayAllowed(int PenType)
        {
            return cmnUtils.IsLevelMsgDisplayAllowed(PenType, CommonConstants.Level1String);
        }

        private string GetBatteryLevelString(int CurrentPenBatteryLevel)
        {
            switch (CurrentPenBatteryLevel)
            {
                case (int)CommonUtils.BatteryLevels.LEVEL0:
                    return "LEVEL0";
                case (int)CommonUtils.BatteryLevels.LEVEL1:
                    return "LEVEL1";
                case (int)CommonUtils.BatteryLevels.LEVEL2:
                    return "LEVEL2";
                case (int)CommonUtils.BatteryLevels.LEVEL3:
                    return "LEVEL3";
                case (int)CommonUtils.BatteryLevels.LEVEL4:
                    return "LEVEL4";
                case (int)CommonUtils.BatteryLevels.LEVEL5:
                    return "LEVEL5";
                default:
                    // Any value outside LEVEL0 to LEVEL5 is counted as LEVEL1.
                    return "LEVEL1";
            }
        }

        /// <summary>
        /// Creates the timer on first use and subscribes Elapsed only then, so later calls just
        /// change Interval. AutoReset is true, but each Elapsed handler stops the timer first, so
        /// in practice it fires once per scheduling. With no SynchronizingObject set, Elapsed runs
        /// on a thread-pool thread.
        /// </summary>
        private void UpdateDemoThreadTimer(double milliSecsToWait)
        {
            if (DemoThreadTimer == null)
            {
                DemoThreadTimer = new System.Timers.Timer(milliSecsToWait);
                DemoThreadTimer.Elapsed += DemoThreadTimer_Elapsed;
            }
            else
            {
                DemoThreadTimer.Interval = milliSecsToWait;
                DebugLog.Instance.OutputDbgString("DemoThreadTimer - Millisecstowait = " + milliSecsToWait);
            }

            DemoThreadTimer.Enabled = true;
            DemoThreadTimer.AutoReset = true;
            DemoThreadTimer.Start();
        }

        /// <summary>
        /// Example with the rows LEVEL5, LEVEL3 and LEVEL5, a demoInterval of 1 and the pen in
        /// range: the first tick shows a toast and moves to row 1, the second consumes LEVEL3
        /// without a toast, and the third finds at least 1000 ms since the first toast and shows
        /// another.
        /// </summary>
        private void DemoThreadTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped at the start and restarted on each return path, so only one
            // tick is processed at a time.
            DemoThreadTimer.Enabled = false;
            DemoThreadTimer.Stop();
            bool toastDisplayFlag = false;

            DebugLog.Instance.OutputDbgString("Demo: DemoThreadTimer fired...");

            // The demo advances only while the pen is in range. The list position stays put
            // otherwise.
            if (!penInRange)
            {
                EnableAndStartDemoTimer();
                DebugLog.Instance.OutputDbgString("Demo: Pen not in range. Returning...");
                return;
            }

            //Send to tray each line in a csv      
            if (lastListReadPosition > levels.Count - 1)
            {
                // Past the last row the timer keeps ticking but never shows anything again.
                DebugLog.Instance.OutputDbgString("Demo: Reached the end of levels list. Returning without showing toast...");
                EnableAndStartDemoTimer();
                return;
            }
            else
            {
                // Only the first column of each CSV row is used. Rows that are not LEVEL5 are
                // consumed without a toast.
                if (levels.ElementAt(lastListReadPosition).ElementAt(0) == "LEVEL5")
                {
                    DebugLog.Instance.OutputDbgString("Demo: current list position = " + lastListReadPosition);
                    DebugLog.Instance.OutputDbgString("Demo: Current Data LEVEL5. Going to show toast...");
                    toastDisplayFlag = true;
                    lastListReadPosition++;
                }
                else
                {
                    lastListReadPosition++;
                    EnableAndStartDemoTimer();
                    return;
                }

            }

            // toastDisplayFlag is always true when this point is reached, because non-LEVEL5 rows
            // have already returned above.
            if (LastDemoToastDisplayedTicks == 0)
            {
                if (toastDisplayFlag)
                {
                    DebugLog.Instance.OutputDbgString("Demo: Going to display DemoNotification...");
                    ShowDemoNotification(CommonConstants.Level5String);
                    LastDemoToastDisplayedTicks = System.DateTime.Now.Ticks;
                    toastDisplayFlag = false;
                    EnableAndStartDemoTimer();
                    return;
                }
                else
                {
                    toastDisplayFlag = false;
                    EnableAndStartDemoTimer();
                    return;
                }
            }
            else
            {
                DateTime nDisplayNow = DateTime.Now;
                long currTicks = nDisplayNow.Ticks - LastDemoToastDisplayedTicks;
                TimeSpan nSpan = new TimeSpan(currTicks);
                // Demo toasts are at least demoInterval seconds apart. The CSV row that fell
                // inside the gap has already been consumed.
                if (nSpan.TotalMilliseconds < (demoInterval * 1000))
                {
                    DebugLog.Instance.OutputDbgString("Demo: Displayed Toast within demoInterval. Returning...");
                    EnableAndStartDemoTimer();
                    return;
                }
                else
                {
                    if (toastDisplayFlag)
                    {
                        DebugLog.Instance.OutputDbgString("Demo: Going to display DemoNotification...");
                        ShowDemoNotification(CommonConstants.Level5String);
                        LastDemoToastDisplayedTicks = System.DateTime.Now.Ticks;
                        toastDisplayFlag = false;
                        EnableAndStartDemoTimer();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Demo toasts skip ShowToast's interval and permission checks and always use the MCU_AAAA
        /// messages.
        /// </summary>
        private void ShowDemoNotification(string level)
        {
            DebugLog.Instance.OutputDbgString("Demo: ShowDemoNotification() called...");
            if (IsWindowsBlue)
            {
                ShowToastNotification((int)CommonUtils.DeviceType.MCU_AAAA, level);
            }
            else
            {
                ShowTrayNotification((int)CommonUtils.DeviceType.MCU_AAAA, level);
            }
        }

        /// <summary>
        /// Does nothing if the timer was never created. Otherwise it restarts the timer with its
        /// current interval.
        /// </summary>
        private void EnableAndStartDemoTimer()
        {
            if (DemoThreadTimer == null)
            {
                return;
            }
            DemoThreadTimer.Enabled = true;
            DemoThreadTimer.AutoReset = true;
            DemoThreadTimer.Start();
        }

        /// <summary>
        /// Follows the create-or-reschedule pattern of UpdateDemoThreadTimer for local logging. The
        /// value is the wait in milliseconds.
        /// </summary>
        private void UpdateLocalBatteryLogTimer(double milliSecsToWait)
        {
            if (LocalBatteryLoggingTimer == null)
            {
                LocalBatteryLoggingTimer = new System.Timers.Timer(milliSecsToWait);
                LocalBatteryLoggingTimer.Elapsed += LocalBatteryLoggingTimer_Elapsed;
            }
            else
            {
                LocalBatteryLoggingTimer.Interval = milliSecsToWait;
                DebugLog.Instance.OutputDbgString("LocalBatteryLoggingTimer - Millisecstowait = " + milliSecsToWait);
            }

            LocalBatteryLoggingTimer.Enabled = true;
            LocalBatteryLoggingTimer.AutoReset = true;
            LocalBatteryLoggingTimer.Start();
        }

        /// <summary>
        /// Same pattern for the metrics timer. Callers pass the interval in minutes multiplied by
        /// 60,000.
        /// </summary>
        private void UpdateMetricsLogTimer(double milliSecsToWait)
        {
            if (MetricsLoggingTimer == null)
            {
                MetricsLoggingTimer = new System.Timers.Timer(milliSecsToWait);
                MetricsLoggingTimer.Elapsed += MetricsLoggingTimer_Elapsed;
            }
            else
            {
                MetricsLoggingTimer.Interval = milliSecsToWait;
                DebugLog.Instance.OutputDbgString("MetricsLoggingTimer - Millisecstowait = " + milliSecsToWait);
            }

            MetricsLoggingTimer.Enabled = true;
            MetricsLoggingTimer.AutoReset = true;
            MetricsLoggingTimer.Start();
        }

        /// <summary>
        /// Same pattern for the balloon hide timer, so each new balloon restarts the 10-second
        /// wait.
        /// </summary>
        private void UpdateTrayBalloonHideTimer(double milliSecsToWait)
        {
            if (TrayBalloonHideTimer == null)
            {
                TrayBalloonHideTimer = new System.Timers.Timer(milliSecsToWait);
                TrayBalloonHideTimer.Elapsed += TrayBalloonHideTimer_Elapsed;
            }
            else
            {
                TrayBalloonHideTimer.Interval = milliSecsToWait;
                DebugLog.Instance.OutputDbgString("TrayBalloonHideTimer - Millisecstowait = " + milliSecsToWait);
            }

            TrayBalloonHideTimer.Enabled = true;
            TrayBalloonHideTimer.AutoReset = true;
            TrayBalloonHideTimer.Start();
        }

        /// <summary>
        /// The pen id is read when the timer fires, so it belongs to whichever pen reported last.
        /// </summary>
        private void LocalBatteryLoggingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            LocalBatteryLoggingTimer.Enabled = false;
            LocalBatteryLoggingTimer.Stop();

            DebugLog.Instance.OutputDbgString("LocalBatteryLoggingTimer_Elapsed Timer fired...");
            DecideAndUpdateLocalBatteryLog(g_currentPenDeviceId);
        }

        /// <summary>
        /// As with local logging, the id is read at tick time. The decision method always
        /// reschedules the stopped timer.
        /// </summary>
        private void MetricsLoggingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            MetricsLoggingTimer.Enabled = false;
            MetricsLoggingTimer.Stop();

            DebugLog.Instance.OutputDbgString("MetricsLoggingTimer_Elapsed Timer fired...");
            DecideAndLogBatteryStatus(g_currentPenDeviceId);
        }

        private void TrayBalloonHideTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            TrayBalloonHideTimer.Enabled = false;
            TrayBalloonHideTimer.Stop();

            DebugLog.Instance.OutputDbgString("TrayBalloonHideTimer_Elapsed Timer fired...");

            if(notifyIcon != null)
            {
                // The click handler is removed before disposal, and the field is cleared so the
                // next balloon builds a new icon.
                notifyIcon.BalloonTipClicked -= new System.EventHandler(notifyIcon_BalloonTipClicked);
                notifyIcon.Dispose();
                notifyIcon.Disposed += new System.EventHandler(notifyIcon_Disposed);
                notifyIcon = null;
            }
        }

        private void notifyIcon_Disposed(object sender, EventArgs e)
        {
            notifyIcon = null;
        }

        /// <summary>
        /// Directory of the running assembly. test.csv and the settings program are both looked up
        /// there.
        /// </summary>
        private string GetAssemblyPath()
        {
            string applicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return applicationPath;
        }

        /// <summary>
        /// The catch covers only creating and starting the worker. An exception inside DoWork is
        /// captured by BackgroundWorker and does not reach this catch.
        /// </summary>
        private void WritePenValuesAsync(uint CurrentPenDeviceId)
        {
            try
            {
                BackgroundWorker task = new BackgroundWorker();
                task.DoWork += (object o, DoWorkEventArgs args) =>
                {
                    // Pens whose IsUpdatedAfterLastWrite is false are skipped, so a pen that
                    // leaves range twice without new reports is written only once.
                    foreach (LogAccumulator penLog in penLogsAllLevel)
                    {
                        // Only the pen that reported last is written, whatever id is passed in.
                        // The write runs on a background thread.
                        if (penLog.PenDeviceId == g_currentPenDeviceId && penLog.IsUpdatedAfterLastWrite)
                        {
                            string batteryLevel = GetProminentBatteryLevel(penLog.PenDeviceId, (int)selectLogAccumulator.allLevelLogs);
                            cmnUtils.WritePenBatteryLevelRecords(penLog.PenDeviceId, batteryLevel);
                            // Clearing the flag stops the same records from being written again
                            // until a new report arrives.
                            penLog.IsUpdatedAfterLastWrite = false;
                        }
                    }
                };
                task.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Exception in WritePenValuesAsync : " + ex.Message + " " + ex.StackTrace);
            }
        }

        private object _lockobj = new object();
        /// <summary>
        /// cmdline here is the parameter, not the field. Dispatcher.Invoke blocks the task's thread
        /// until the UI work finishes. release1part is tested first, so a line containing both
        /// parts opens only the welcome screen.
        /// </summary>
        private void StartCmdLineParamsAsync(string cmdline)
        {
            // The lock covers only scheduling the task. The work itself runs through the
            // dispatcher on the UI thread.
            lock (_lockobj)
            {
                Task.Factory.StartNew(() =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (cmdline.Contains(CommonConstants.release1part))
                            {
                                //Start Release-1 task
                                DebugLog.Instance.OutputDbgString("Starting Release1 Item");
                                WelcomeScreen welcomeScreen = new WelcomeScreen();
                                welcomeScreen.Show();

                                // The pipe buffer is cleared after each handled command, so the
                                // next command line starts empty.
                                ClearCmdLineStrings();
                            }
                            else if (cmdline.Contains(CommonConstants.release2part))
                            {
                                //Start Release-2 tasks
                                DebugLog.Instance.OutputDbgString("Starting Release2 Item");
                                StartBatterySettingsApp();

                                ClearCmdLineStrings();
                            }
                            else
                            {
                                ClearCmdLineStrings();
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.WriteError("Exception in StartCmdLineParamsAsync : " + ex.Message);
                        }
                    });
                });
            }
        }

        private void ClearCmdLineStrings()
        {
            cmdline = String.Empty;
            cmdlinesb.Clear();
        }

        /// <summary>
        /// The settings program is looked up next to this assembly. If it cannot be started, the
        /// user sees a message box and the error is logged.
        /// </summary>
        private void StartBatterySettingsApp()
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                string assemblyLocation = GetAssemblyPath();
                string filePath = assemblyLocation + "\\" + CommonConstants.AppName_PenBatterySettings;
                processStartInfo.FileName = filePath;
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception in Starting PenBatterySettings.exe. Could not start application.");
                ErrorLog.WriteError("Exception in starting PenBatterySettings : " + ex.Message + " " + ex.StackTrace);
            }
        }

        private object _lockobjscapwindow = new object();
        /// <summary>
        /// The lock covers only queuing the task. The check and the display run on the UI thread
        /// through the dispatcher.
        /// </summary>
        private void StartSCAPIntroWindowAsync()
        {
            lock (_lockobjscapwindow)
            {
                Task.Factory.StartNew(() =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // The SuperCap introduction appears at most once in 24 hours and never
                            // while it is already showing.
                            if (SCAPPenIntroductionScreen.Instance.IsWindowDisplayedInLastDay())
                            {
                                DebugLog.Instance.OutputDbgString("SCAPPenIntroductionScreen displayed within last 24 hours. Returning...");
                                return;
                            }

                            if (cmnUtils.IsSCAPPenIntroDisplayAllowed() && !SCAPPenIntroductionScreen.Instance.IsWindowActive)
                            {
                                SCAPPenIntroductionScreen.Instance.ShowWindow();
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.WriteError("Exception in StartSCAPIntroWindowAsync : " + ex.Message);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Appends every row of test.csv, found next to the assembly, to the list passed in. Only
        /// FileNotFoundException is caught around the reading. Any other exception leaves this
        /// method and is caught in Window_Loaded, which then skips the remaining setup, including
        /// the pen hook.
        /// </summary>
        private void ReadCsv(List<List<string>> levels)
        {
            CsvFileReader csv = null;
            string assemblyLocation = GetAssemblyPath();
            int retryCount = 0;
            // Opening the file is tried up to 6 times, 1 second apart, before the error box is
            // shown.
            do
            {
                try
                {
                    // A failed open is retried after a one-second sleep. Once retryCount reaches
                    // 6, the loop stops with csv still null.
                    csv = new CsvFileReader(assemblyLocation + "\\test.csv", EmptyLineBehavior.NoColumns);
                }
                catch (System.Exception)
                {
                    retryCount++;
                    System.Threading.Thread.Sleep(1 * 1000);
                    continue;
                }
                break;
            }
            while (retryCount <= 5);

            if (csv == null)
            {
                System.Windows.MessageBox.Show("Could not open test.csv", "Error", MessageBoxButton.OK);
            }
            else
            {
                try
                {
                    using (csv)
                    {
                        // Rows are read until ReadRow reports the end. Each row becomes one demo
                        // step.
                        while (true)
                        {
                            List<string> list = new List<string>();
                            if (csv.ReadRow(list))
                            {
                                levels.Add(list);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    ErrorLog.WriteError("FileNotFoundException in ReadCsv.");
                    System.Windows.MessageBox.Show("test.csv file not found for debug", "Error", MessageBoxButton.OK);
                }
            }
        }

        private void Log(Dictionary<string, int> rowitems)
        {
            try
            {
                foreach (KeyValuePair<string, int> kp in rowitems)
                {
                    List<string> items1 = new List<string>();
                    items1.Add(kp.Key);
                    items1.Add(Convert.ToString(kp.Value));

                    LogValues(items1, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\\PenOutput.csv");
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("Oops! CSV writing error : {0}" + ex.Message);
                ErrorLog.WriteError("Oops! CSV writing error : {0}" + ex.Message);
            }
        }

        private void LogMsg(string item)
        {
            List<string> items1 = new List<string>();
            items1.Add(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            items1.Add(item);
            LogValues(items1, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\\PenOutput.csv");
        }

        /// <summary>
        /// Opens a writer for filePath, writes one row and disposes the writer on each call.
        /// Failures are logged and not rethrown, so callers carry on.
        /// </summary>
        private void LogValues(List<string> items, string filePath)
        {
            try
            {
                using (CsvFileWriter writer = new CsvFileWriter(filePath))
                {
                    writer.WriteRow(items);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("Could not write CSV output : {0}" + ex.Message);
                ErrorLog.WriteError("Could not write CSV output : {0}" + ex.Message);
            }
        }

        /// <summary>
        /// Any activation hides the window again, keeping it invisible while it still receives
        /// messages.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Hidden;
        }
    }
}
