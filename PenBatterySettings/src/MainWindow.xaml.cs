/*
 * Runs the pen battery window. Window_Loaded hooks the window procedure and registers the window
 * handle for pen events; after that, MessageProc receives battery packets as custom messages and
 * counts each reported level per pen in StylusEventData. AnalyzeDataAndShowBatteryStatus then
 * turns those counts into a status text, a background color and a battery image. Counting happens
 * only while StylusEventMonitor reports the stylus over or on PenMeasureTextBlock. In
 * manufacturing mode the shown result is written to a file and the process exits with a
 * level-specific code kept in appexitcode. The radio buttons and OK store the low-battery
 * notification setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Configuration;
using PenBatterySettings.Common;
using PenBatterySettings.Logic;
using PenBatterySettings.Model;
using System.Timers;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;


namespace PenBatterySettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Aliases for the custom message ids handled in MessageProc. Despite the WT_ names, the
        /// two pointing-device values are the barrel button press and release messages, and each
        /// BATTERY_PACKET value tells MessageProc which of the five levels the packet reports.
        /// </summary>
        private const int WT_PROXIMITY = PenBatteryUserMessages.WM_USER_PEN_IN_RANGE;
        private const int WT_PROXIMITY_LEAVE = PenBatteryUserMessages.WM_USER_PEN_OUT_OF_RANGE;
        private const int WT_POINTING_DEVICE_PREPROX = PenBatteryUserMessages.WM_USER_BARREL_BUTTON_PRESS;
        private const int WT_POINTING_DEVICE_POSTPROX = PenBatteryUserMessages.WM_USER_BARREL_BUTTON_RELEASE;
        private const int BATTERY_PACKET_LEVEL1 = PenBatteryUserMessages.WM_USER_BATTERY_LEVEL_1;
        private const int BATTERY_PACKET_LEVEL2 = PenBatteryUserMessages.WM_USER_BATTERY_LEVEL_2;
        private const int BATTERY_PACKET_LEVEL3 = PenBatteryUserMessages.WM_USER_BATTERY_LEVEL_3;
        private const int BATTERY_PACKET_LEVEL4 = PenBatteryUserMessages.WM_USER_BATTERY_LEVEL_4;
        private const int BATTERY_PACKET_LEVEL5 = PenBatteryUserMessages.WM_USER_BATTERY_LEVEL_5;

        /// <summary>
        /// Analysis helper that converts level numbers into the dictionary keys used by
        /// UpdateAllLevelBatteryLogs. AnalyzeDataAndShowBatteryStatus also asks it whether enough
        /// samples exist and which level check passes.
        /// </summary>
        StylusDataAnalysis sdaObj = new StylusDataAnalysis();
        CommonUtils cmnUtils = new CommonUtils();
        SystemInformationValidator sysInfoValidator = new SystemInformationValidator();
        private Boolean penInRange = false;
        /// <summary>
        /// Device id from the latest barrel-button or battery message. It stays 0 until one of
        /// those arrives, and the manufacturing timer treats 0 as no pen seen yet.
        /// </summary>
        private UInt32 g_currentPenDeviceId = 0;
        private Boolean IsDebugLogsEnabled = false;
        /// <summary>
        /// Window_Loaded passes this to InteropHelper.RegisterForPenEventsNotification, so
        /// CheckDebugLoggingEnabled must set it before that call.
        /// </summary>
        private Boolean IsHidOutputLogsEnabled = false;
        /// <summary>
        /// Chooses between the two string tables and between the N-suffixed and plain battery
        /// images. Window_Loaded sets it before any control text is loaded.
        /// </summary>
        private Boolean isCaltetixMachine = false;
        /// <summary>
        /// Cached by InitCommonResourceStrings. When either string is empty or null,
        /// SetBatteryMeasuringText and ResetBatteryMeasuringText fall back to built-in English
        /// text.
        /// </summary>
        private String batterymeasuringtext = String.Empty;
        private String resetbatterymeasuringtext = String.Empty;
        /// <summary>
        /// These two flags mirror the radio buttons; BTN_OK_Click reads only the enable flag.
        /// </summary>
        private Boolean IsEnableLowBatteryNotifyChecked = false;
        private Boolean IsDisableLowBatteryNotifyChecked = false;
        /// <summary>
        /// Set only by the manufacturing command-line argument. When set, a shown level is written
        /// to the manufacturing file and the app shuts down.
        /// </summary>
        private Boolean IsManufacturingTestMode = false;
        /// <summary>
        /// Manufacturing-mode poll timer. UpdateLocalBatteryLogTimer creates it on demand, and
        /// DecideAndUpdateLocalBatteryLog disposes it and sets it back to null once a pen id has
        /// been seen.
        /// </summary>
        private System.Timers.Timer LocalBatteryLoggingTimer = null;
        /// <summary>
        /// Exit code handed to Application.Shutdown. CloseOnSuccess reads it only when its delay
        /// ends, so any value assigned during those three seconds is the one the process returns.
        /// </summary>
        private int appexitcode = AppReturnCodes.RETCODE_NOTUSE;
        /// <summary>
        /// Tested before CloseOnSuccess is queued; CloseOnSuccess sets it, so only one shutdown is queued.
        /// </summary>
        private Boolean isappcloserequestalreadyqueued = false;

        /// <summary>
        /// Requests exit with RETCODE_ANOTHERAPPINSTANCERUNNING when another process of the same
        /// name runs in the same user session. Processes in other sessions are not counted.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The count includes this process, so a value of 2 means one other instance shares the
            // session. Example: three processes found, one in session 0 and two in this session,
            // give a count of 2 and a shutdown. With only one process found the loop is skipped
            // and the count stays 0.
            int sameSessionInstances = 0;
            Process[] runningProcesses = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            if (runningProcesses.Length > 1)
            {
                Process currentProcess = Process.GetCurrentProcess();
                for (int i = 0; i < runningProcesses.Length; i++)
                {
                    // Compares each process's session with this one's, so an instance run by
                    // another logged-on user does not block this one.
                    if (runningProcesses[i].SessionId == currentProcess.SessionId)
                    {
                        sameSessionInstances++;
                    }
                }
            }

            if (sameSessionInstances > 1)
            {
                DebugLog.Instance.OutputDbgString("TalneVel Pen Low Battery Settings:  Already running");
                appexitcode = AppReturnCodes.RETCODE_ANOTHERAPPINSTANCERUNNING;
                // Shutdown returns normally here; the constructor completes after it.
                Application.Current.Shutdown(appexitcode);
            }
        }        

        /// <summary>
        /// A stylus entering the box sets the flag that lets MessageProc count battery packets, and
        /// the measuring text is shown.
        /// </summary>
        private void PenMeasureTextBlock_StylusEnter(object sender, StylusEventArgs e)
        {
            StylusEventMonitor.Instance.IsStylusEnter = true;
            SetBatteryMeasuringText();
        }

        /// <summary>
        /// Clearing the flag makes later packets drop the counts instead of adding to them.
        /// ClearDisplayedBatteryStatus restores the prompt.
        /// </summary>
        private void PenMeasureTextBlock_StylusLeave(object sender, StylusEventArgs e)
        {
            StylusEventMonitor.Instance.IsStylusEnter = false;

            ClearDisplayedBatteryStatus();
        }

        /// <summary>
        /// A stylus down on the box also enables counting; MessageProc counts while either flag is
        /// true.
        /// </summary>
        private void PenMeasureTextBlock_StylusDown(object sender, StylusDownEventArgs e)
        {
            StylusEventMonitor.Instance.IsStylusDown = true;
            SetBatteryMeasuringText();
        }

        /// <summary>
        /// Lifting the pen clears only the down flag. If the stylus is still inside the box, the
        /// enter flag keeps counting enabled.
        /// </summary>
        private void PenMeasureTextBlock_StylusUp(object sender, StylusEventArgs e)
        {
            StylusEventMonitor.Instance.IsStylusDown = false;
            ClearDisplayedBatteryStatus();
        }

        /// <summary>
        /// Order matters here. The argument check sets test mode first, the Caltetix setting reaches
        /// the logs before any string is loaded, and the hook is installed only after the controls
        /// have their text.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // GetCommandLineArgs includes the program path at index 0, so a length of 2 means
            // exactly one user argument. Example: "app.exe X", where X contains the manufacturing
            // argument, enables test mode. Any other single argument, or two or more arguments,
            // requests exit with RETCODE_SYNTAXERROR.
            var args = System.Environment.GetCommandLineArgs();
            if (args.Length == 2)
            {
                if (args[1].Contains(CommonConstants.ManufacturingModeCmdArg))
                {
                    IsManufacturingTestMode = true;
                    // Starts a one-second poll that writes a no-data line to the manufacturing
                    // file until a pen id arrives.
                    UpdateLocalBatteryLogTimer(1000);
                }
                else
                {
                    appexitcode = AppReturnCodes.RETCODE_SYNTAXERROR;
                    // Application.Shutdown does not leave this handler. The steps below still run
                    // after it, as they do after each Shutdown call here that has no return after
                    // it.
                    Application.Current.Shutdown(appexitcode);
                }
            }
            else if(args.Length > 2)
            {
                appexitcode = AppReturnCodes.RETCODE_SYNTAXERROR;
                Application.Current.Shutdown(appexitcode);
            }

            // This must come before any resource string is read, because every lookup picks its
            // string table from isCaltetixMachine.
            if (sysInfoValidator.IsCALTETIXManufacturedMachine)
            {
                // Set before InitCaltetixMachineVars so the utilities and both logs receive the
                // true value.
                isCaltetixMachine = true;
                InitCaltetixMachineVars();
            }

            // Creates the per-user folder. Its path is passed later, with the HID log flag, to the
            // pen-event registration.
            if (cmnUtils != null)
            {
                cmnUtils.CreateUserFolderPath();
            }

            // Reads both log switches before the registration below, which takes the HID flag.
            CheckDebugLoggingEnabled();

            // ResourceHelper.Instance builds the helper on first access. A failed load ends the
            // app with RETCODE_INTERNALERROR_INITFAILED, and the return skips all control setup.
            if (!ResourceHelper.Instance.IsResourceHelperInitSuccess())
            {
                DebugLog.Instance.OutputDbgString("ResourceManager Initialization Failed. " + ResourceHelper.Instance.GetCurrentUiCultureName() + " UI culture is not supported. Exiting...");
                ErrorLog.WriteError("ResourceManager Initialization Failed. " + ResourceHelper.Instance.GetCurrentUiCultureName() + " UI culture is not supported. Exiting...");
                appexitcode = AppReturnCodes.RETCODE_INTERNALERROR_INITFAILED;
                Application.Current.Shutdown(appexitcode);
                return;
            }
            else
            {
                // The helper receives the machine type only after a successful load.
                ResourceHelper.Instance.IsCaltetixMachine = isCaltetixMachine;
            }

            // With an old Wintab driver, the message box blocks until the user closes it. After
            // that the app requests exit with RETCODE_INTERNALERROR_UNSUPPORTEDWINTABDRIVER.
            if (sysInfoValidator.IsOldWintabInstalled)
            {
                ShowOldWintabUserMsg();
                appexitcode = AppReturnCodes.RETCODE_INTERNALERROR_UNSUPPORTEDWINTABDRIVER;
                Application.Current.Shutdown(appexitcode);
            }
            
            // Control text comes first, then the cached measuring strings. Both are in place
            // before the hook below can deliver the first battery message.
            InitWindowControls();
            InitCommonResourceStrings();

            // The window handle exists once Loaded fires, so FromHwnd can find the HwndSource. If
            // FromHwnd returns null, no hook or registration happens and no battery messages are
            // ever handled.
            System.Windows.Interop.WindowInteropHelper wih = new System.Windows.Interop.WindowInteropHelper(this);
            System.Windows.Interop.HwndSource hwndSrc = System.Windows.Interop.HwndSource.FromHwnd(wih.Handle);
            if (hwndSrc != null)
            {

                hwndSrc.AddHook(new System.Windows.Interop.HwndSourceHook(MessageProc));
                // The handle is narrowed to a 32-bit int for the interop call, together with the
                // HID log flag and the user folder path.
                InteropHelper.RegisterForPenEventsNotification(hwndSrc.Handle.ToInt32(), IsHidOutputLogsEnabled, cmnUtils.UserFolderPath);
            }

            // The window starts with no battery image until a level is shown.
            this.imagePenBatteryState.Source = null;
        }

        /// <summary>
        /// Centers the window in the desktop work area, which excludes the taskbar. Example: a
        /// 1920x1040 work area at (0,0) and a 400x300 window give Left = 0 + 960 - 200 = 760 and
        /// Top = 0 + 520 - 150 = 370.
        /// </summary>
        private void SetWindowStartupPosition()
        {
            //get screen size
            Rect workingArea = System.Windows.SystemParameters.WorkArea;
            double screenWidth = workingArea.Width;
            double screenHeight = workingArea.Height;
            double screenx = this.Width;
            double screeny = this.Height;
            //set the position of the form so it opens in the center of the desktop
            Left = workingArea.Left + (screenWidth / 2) - (screenx / 2);
            Top = workingArea.Top + (screenHeight / 2) - (screeny / 2);
        }

        /// <summary>
        /// Hands the machine type to the utilities, the error log and the debug log, so their later
        /// output follows the Caltetix setting.
        /// </summary>
        private void InitCaltetixMachineVars()
        {
            cmnUtils.SetIsCaltetixMachineVar(this.isCaltetixMachine);
            ErrorLog.SetIsCaltetixMachineVar(this.isCaltetixMachine);
            DebugLog.Instance.SetIsCaltetixMachineVar(this.isCaltetixMachine);
        }

        /// <summary>
        /// Both strings come from the table chosen by isCaltetixMachine. The message box is modal,
        /// so the caller waits until it is closed.
        /// </summary>
        private void ShowOldWintabUserMsg()
        {
            string messageBoxText = ResourceHelper.Instance.GetMachineSpecificString("Message_OldWintabDriverInstalled", isCaltetixMachine);
            string captionText = ResourceHelper.Instance.GetMachineSpecificString("Message_BalloonDisplayTitle", isCaltetixMachine);            
            System.Windows.MessageBoxButton button = MessageBoxButton.OK;
            System.Windows.MessageBoxImage icon = MessageBoxImage.Information;
            System.Windows.MessageBox.Show(messageBoxText, captionText, button, icon);
        }

        /// <summary>
        /// Window hook for the custom pen messages. It always returns IntPtr.Zero and never sets
        /// handled, so WPF keeps processing every message, these included. Any exception is logged
        /// here, so none escapes into the dispatcher's message loop.
        /// </summary>
        private IntPtr MessageProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The locals start at 0 and -1; each battery case overwrites all three before using
            // them.
            UInt32 CurrentPenDeviceId = 0;
            int CurrentPenBatteryLevel = -1;
            int CurrentPenDeviceType = 0;

            try
            {
                switch (msg)
                {
                    // The range flags are only stored here.
                    case WT_PROXIMITY:
                        {
                            penInRange = true;
                        }
                        break;
                    case WT_PROXIMITY_LEAVE:
                        {
                            penInRange = false;
                        }
                        break;
                    case WT_POINTING_DEVICE_PREPROX:
                        {
                            // For barrel button messages, lParam carries the device id itself, not
                            // a pointer.
                            CurrentPenDeviceId = (UInt32)lParam.ToInt32();
                            g_currentPenDeviceId = CurrentPenDeviceId;
                        }   
                        break;
                    case WT_POINTING_DEVICE_POSTPROX:
                        {
                            CurrentPenDeviceId = (UInt32)lParam.ToInt32();
                            g_currentPenDeviceId = CurrentPenDeviceId;
                        }
                        break;
                    case BATTERY_PACKET_LEVEL1:
                        {
                            // lParam points to a BatteryPacket in COM task memory. It is copied
                            // into a managed struct and freed right after, so this handler owns
                            // the block and must not read lParam again. The level used below comes
                            // from the message id; bpkt.m_penBatteryLevel is only logged.
                            var bpkt = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                            DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt.m_penDeviceType + " bpkt.m_penVendorID = "  + bpkt.m_penVendorID);
                            Marshal.FreeCoTaskMem(lParam);

                            CurrentPenDeviceId = bpkt.m_penDeviceId;
                            g_currentPenDeviceId = CurrentPenDeviceId;
                            // The five battery cases differ only in this level number.
                            CurrentPenBatteryLevel = 1;
                            CurrentPenDeviceType = (int)bpkt.m_penDeviceType;

                            DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);

                            // Packets are counted only while the stylus is over or on the box. The
                            // else branch is reached only when both flags are false, and it drops
                            // the counts already gathered for this pen.
                            if (StylusEventMonitor.Instance.IsStylusDown == true ||
                                    StylusEventMonitor.Instance.IsStylusEnter == true)
                            {                                
                                // Counting runs first so the analysis includes this packet.
                                UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);

                                AnalyzeDataAndShowBatteryStatus(CurrentPenDeviceId);
                            }
                            else if ((StylusEventMonitor.Instance.IsStylusDown == false) ||
                                        StylusEventMonitor.Instance.IsStylusEnter == false)
                            {
                                ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);
                            }
                        }
                        break;
                    // Same handling as the level 1 case, reporting level 2.
                    case BATTERY_PACKET_LEVEL2:
                        {
                            var bpkt = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                            DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt.m_penVendorID);
                            Marshal.FreeCoTaskMem(lParam);

                            CurrentPenDeviceId = bpkt.m_penDeviceId;
                            g_currentPenDeviceId = CurrentPenDeviceId;
                            CurrentPenBatteryLevel = 2;
                            CurrentPenDeviceType = (int)bpkt.m_penDeviceType;

                            DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);

                            if (StylusEventMonitor.Instance.IsStylusDown == true ||
                                    StylusEventMonitor.Instance.IsStylusEnter == true)
                            {
                                UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);

                                AnalyzeDataAndShowBatteryStatus(CurrentPenDeviceId);
                            }
                            else if ((StylusEventMonitor.Instance.IsStylusDown == false) ||
                                        StylusEventMonitor.Instance.IsStylusEnter == false)
                            {
                                ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);
                            }
                        }
                        break;
                    // Same handling as the level 1 case, reporting level 3.
                    case BATTERY_PACKET_LEVEL3:
                        {
                            var bpkt = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                            DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt.m_penVendorID);
                            Marshal.FreeCoTaskMem(lParam);

                            CurrentPenDeviceId = bpkt.m_penDeviceId;
                            g_currentPenDeviceId = CurrentPenDeviceId;
                            CurrentPenBatteryLevel = 3;
                            CurrentPenDeviceType = (int)bpkt.m_penDeviceType;

                            DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);

                            if (StylusEventMonitor.Instance.IsStylusDown == true ||
                                    StylusEventMonitor.Instance.IsStylusEnter == true)
                            {
                                UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);

                                AnalyzeDataAndShowBatteryStatus(CurrentPenDeviceId);
                            }
                            else if ((StylusEventMonitor.Instance.IsStylusDown == false) ||
                                        StylusEventMonitor.Instance.IsStylusEnter == false)
                            {
                                ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);
                            }
                        }
                        break;
                    // Same handling as the level 1 case, reporting level 4.
                    case BATTERY_PACKET_LEVEL4:
                        {
                            var bpkt = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                            DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt.m_penVendorID);
                            Marshal.FreeCoTaskMem(lParam);

                            CurrentPenDeviceId = bpkt.m_penDeviceId;
                            g_currentPenDeviceId = CurrentPenDeviceId;
                            CurrentPenBatteryLevel = 4;
                            CurrentPenDeviceType = (int)bpkt.m_penDeviceType;

                            DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);

                            if (StylusEventMonitor.Instance.IsStylusDown == true ||
                                    StylusEventMonitor.Instance.IsStylusEnter == true)
                            {
                                UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);

                                AnalyzeDataAndShowBatteryStatus(CurrentPenDeviceId);
                            }
                            else if ((StylusEventMonitor.Instance.IsStylusDown == false) ||
                                        StylusEventMonitor.Instance.IsStylusEnter == false)
                            {
                                ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);
                            }
                        }
                        break;
                    // Same handling as the level 1 case, reporting level 5.
                    case BATTERY_PACKET_LEVEL5:
                        {
                            var bpkt = (BatteryPacket)Marshal.PtrToStructure(lParam, typeof(BatteryPacket));
                            DebugLog.Instance.OutputDbgString("BatteryPacket Values :: bpkt.m_penBatteryLevel = " + bpkt.m_penBatteryLevel + " bpkt.m_penBatteryValue = " + bpkt.m_penBatteryValue + " bpkt.m_penDeviceId = " + bpkt.m_penDeviceId + " bpkt.m_penDeviceType = " + bpkt.m_penDeviceType + " bpkt.m_penVendorID = " + bpkt.m_penVendorID);
                            Marshal.FreeCoTaskMem(lParam);

                            CurrentPenDeviceId = bpkt.m_penDeviceId;
                            g_currentPenDeviceId = CurrentPenDeviceId;
                            CurrentPenBatteryLevel = 5;
                            CurrentPenDeviceType = (int)bpkt.m_penDeviceType;

                            DebugLog.Instance.OutputDbgString("CurrentPenDeviceId = " + CurrentPenDeviceId + " CurrentPenDeviceType = " + CurrentPenDeviceType);

                            if (StylusEventMonitor.Instance.IsStylusDown == true ||
                                    StylusEventMonitor.Instance.IsStylusEnter == true)
                            {
                                UpdateAllLevelBatteryLogs(CurrentPenDeviceId, CurrentPenBatteryLevel, CurrentPenDeviceType);

                                AnalyzeDataAndShowBatteryStatus(CurrentPenDeviceId);
                            }
                            else if ((StylusEventMonitor.Instance.IsStylusDown == false) ||
                                        StylusEventMonitor.Instance.IsStylusEnter == false)
                            {
                                ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);
                            }
                        }
                        break;
                    // Any other message passes through untouched.
                    default:
                        {                            
                            break;
                        }
                }

            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("Windows MessageProc exceptipon" + ex.Message + " " + ex.StackTrace);
                ErrorLog.WriteError("Windows MessageProc exceptipon" + ex.Message + " " + ex.StackTrace);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Adds one to the count of the given level in this pen's accumulator. The accumulator is
        /// created on the first packet from that pen.
        /// </summary>
        private void UpdateAllLevelBatteryLogs(UInt32 CurrentPenDeviceId, int CurrentPenBatteryLevel, int CurrentPenDeviceType)
        {
            // Rejects device id 0 and levels outside 0..5. Level 0 passes this check, although
            // MessageProc only sends levels 1 to 5.
            if (CurrentPenDeviceId == 0 || CurrentPenBatteryLevel < 0 || CurrentPenBatteryLevel > 5)
            {
                DebugLog.Instance.OutputDbgString("UpdateAllLevelBatteryLogs - Incorrect parameters. Returning.");
                return;
            }

            // Without the shared collection nothing can be counted, so the packet is dropped.
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                DebugLog.Instance.OutputDbgString("UpdateAllLevelBatteryLogs- penLogsAllLevel Null. Returning.");
                return;
            }

            try
            {
                LogAccumulator penLogAllLevelObj = null;

                // The collection is looked up by device id; a new accumulator is added with its
                // PenDeviceId set.
                if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
                {
                    penLogAllLevelObj = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId] as LogAccumulator;

                    // Example: the first level-3 packet from pen 42 creates an accumulator holding
                    // {level-3 key: 1}. The next level-3 packet raises that count to 2, and a
                    // level-4 packet adds {level-4 key: 1}. Keys are the text returned by
                    // sdaObj.GetBatteryLevelString, not the number.
                    if (penLogAllLevelObj.dictBatteryLevelTracker.ContainsKey(sdaObj.GetBatteryLevelString(CurrentPenBatteryLevel)))
                    {
                        // The pre-increment raises the stored count by one, and the assignment
                        // writes the same value back.
                        penLogAllLevelObj.dictBatteryLevelTracker[sdaObj.GetBatteryLevelString(CurrentPenBatteryLevel)] = ++penLogAllLevelObj.dictBatteryLevelTracker[sdaObj.GetBatteryLevelString(CurrentPenBatteryLevel)];
                    }
                    else
                    {
                        penLogAllLevelObj.dictBatteryLevelTracker.Add(sdaObj.GetBatteryLevelString(CurrentPenBatteryLevel), 1);
                    }

                    // Stamps the time and marks the accumulator as changed since its last write.
                    penLogAllLevelObj.lastUpdatedTicks = DateTime.Now.Ticks;
                    penLogAllLevelObj.IsUpdatedAfterLastWrite = true;
                }
                else
                {
                    LogAccumulator penLogAllLevel = new LogAccumulator();

                    penLogAllLevel.PenDeviceId = CurrentPenDeviceId;
                    // The pen type and the level-5 flag are recorded only when the accumulator is
                    // created; later packets do not change them.
                    penLogAllLevel.ActivePenDeviceType = CurrentPenDeviceType;
                    penLogAllLevel.IsLevel5Reported = false;
                    penLogAllLevel.IsUpdatedAfterLastWrite = true;
                    penLogAllLevel.lastUpdatedTicks = DateTime.Now.Ticks;

                    penLogAllLevel.dictBatteryLevelTracker = new Dictionary<string, int>();
                    penLogAllLevel.dictBatteryLevelTracker.Add(sdaObj.GetBatteryLevelString(CurrentPenBatteryLevel), 1);

                    StylusEventData.Instance.penLogsAllLevel.Add(penLogAllLevel);
                }
            }
            catch (Exception e)
            {
                // A failure is only logged, and the packet is not counted.
                ErrorLog.WriteError("Exception in UpdateAllLevelBatteryLogs : " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Shows a result only once the sample threshold for this pen is met. The checks run from
        /// level 1 to level 5, and the first that passes decides the text, color and image. Each
        /// shown result clears the pen's counts, so the next result needs a fresh batch of samples.
        /// </summary>
        private void AnalyzeDataAndShowBatteryStatus(UInt32 CurrentPenDeviceId)
        {
            int CurrentPenDeviceType = 0;

            try
            {
                // 500 is the threshold value passed to the analysis helper.
                if (sdaObj.IsSampleThresholdAchieved(CurrentPenDeviceId, 500))
                {
                    if (sdaObj.IsLevel1ReportedMax(CurrentPenDeviceId))
                    {
                        // get the pen type and display a message for the pen type and its battery level
                        CurrentPenDeviceType = sdaObj.GetPenDeviceTypeFromId(CurrentPenDeviceId);

                        DebugLog.Instance.OutputDbgString("Level1 Reported Max.");

                        SetBatteryStatusText(CommonConstants.Level1String, CurrentPenDeviceType);

                        // This must run before the exit code below is chosen. If setting the image
                        // throws, it sets RETCODE_RUNTIMEERROR, and that code is then kept instead
                        // of the level code.
                        SetTextBlockBackgroundColor(CommonConstants.Level1String, CurrentPenDeviceType, CurrentPenDeviceId);

                        // Tells ClearDisplayedBatteryStatus there is a result to clear after its
                        // delay.
                        StylusEventMonitor.Instance.IsBatteryStatusDisplaying = true;

                        // Clears the counts so the same samples are not judged a second time.
                        ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);

                        if(IsManufacturingTestMode == true)
                        {
                            // Builds one line with the pen type text, the device id in decimal as
                            // the serial, and the level; see FormatManufacturingString.
                            string manufacturingOutputString = FormatManufacturingString(sdaObj.GetPenTypeString(CurrentPenDeviceType), CurrentPenDeviceId, CommonConstants.Level1String);
                            DebugLog.Instance.WriteOutputToManufacturingFile(manufacturingOutputString);

                            if (appexitcode != AppReturnCodes.RETCODE_RUNTIMEERROR)
                            {
                                appexitcode = AppReturnCodes.RETCODE_BATTERYLEVEL1;
                            }
                            
                            // Guards against queuing a second shutdown. CloseOnSuccess sets the
                            // flag before its first await, so the flag is already true when the
                            // call returns. The returned task is not awaited, so this handler does
                            // not wait the three seconds.
                            if(isappcloserequestalreadyqueued == false)
                            {
                                this.CloseOnSuccess();
                            }                               
                        }
                    }
                    else if (sdaObj.IsLevel2ReportedMax(CurrentPenDeviceId))
                    {
                        // get the pen type and display a message for the pen type and its battery level
                        CurrentPenDeviceType = sdaObj.GetPenDeviceTypeFromId(CurrentPenDeviceId);

                        // Level 2 goes through the same steps as level 1; only the level string
                        // and the exit code differ.
                        DebugLog.Instance.OutputDbgString("Level2 Reported Max.");

                        SetBatteryStatusText(CommonConstants.Level2String, CurrentPenDeviceType);

                        SetTextBlockBackgroundColor(CommonConstants.Level2String, CurrentPenDeviceType, CurrentPenDeviceId);

                        StylusEventMonitor.Instance.IsBatteryStatusDisplaying = true;

                        ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);

                        if (IsManufacturingTestMode == true)
                        {
                            string manufacturingOutputString = FormatManufacturingString(sdaObj.GetPenTypeString(CurrentPenDeviceType), CurrentPenDeviceId, CommonConstants.Level2String);
                            DebugLog.Instance.WriteOutputToManufacturingFile(manufacturingOutputString);

                            if (appexitcode != AppReturnCodes.RETCODE_RUNTIMEERROR)
                            {
                                appexitcode = AppReturnCodes.RETCODE_BATTERYLEVEL2;
                            }

                            if (isappcloserequestalreadyqueued == false)
                            {
                                this.CloseOnSuccess();
                            }  
                        }
                    }
                    else if (sdaObj.IsLevel3ReportedMax(CurrentPenDeviceId))
                    {
                        // get the pen type and display a message for the pen type and its battery level
                        CurrentPenDeviceType = sdaObj.GetPenDeviceTypeFromId(CurrentPenDeviceId);

                        // Level 3 goes through the same steps as level 1; only the level string
                        // and the exit code differ.
                        DebugLog.Instance.OutputDbgString("Level3 Reported Max.");
                        
                        SetBatteryStatusText(CommonConstants.Level3String, CurrentPenDeviceType);

                        SetTextBlockBackgroundColor(CommonConstants.Level3String, CurrentPenDeviceType, CurrentPenDeviceId);

                        StylusEventMonitor.Instance.IsBatteryStatusDisplaying = true;

                        ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);

                        if (IsManufacturingTestMode == true)
                        {
                            string manufacturingOutputString = FormatManufacturingString(sdaObj.GetPenTypeString(CurrentPenDeviceType), CurrentPenDeviceId, CommonConstants.Level3String);
                            DebugLog.Instance.WriteOutputToManufacturingFile(manufacturingOutputString);

                            if (appexitcode != AppReturnCodes.RETCODE_RUNTIMEERROR)
                            {
                                appexitcode = AppReturnCodes.RETCODE_BATTERYLEVEL3;
                            }

                            if (isappcloserequestalreadyqueued == false)
                            {                                
                                this.CloseOnSuccess();
                            }
                        }
                    }
                    else if (sdaObj.IsLevel4ReportedMax(CurrentPenDeviceId))
                    {
                        // get the pen type and display a message for the pen type and its battery level
                        CurrentPenDeviceType = sdaObj.GetPenDeviceTypeFromId(CurrentPenDeviceId);

                        // Level 4 goes through the same steps as level 1; only the level string
                        // and the exit code differ.
                        DebugLog.Instance.OutputDbgString("Level4 Reported Max.");

                        SetBatteryStatusText(CommonConstants.Level4String, CurrentPenDeviceType);

                        SetTextBlockBackgroundColor(CommonConstants.Level4String, CurrentPenDeviceType, CurrentPenDeviceId);

                        StylusEventMonitor.Instance.IsBatteryStatusDisplaying = true;

                        ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);

                        if (IsManufacturingTestMode == true)
                        {
                            string manufacturingOutputString = FormatManufacturingString(sdaObj.GetPenTypeString(CurrentPenDeviceType), CurrentPenDeviceId, CommonConstants.Level4String);
                            DebugLog.Instance.WriteOutputToManufacturingFile(manufacturingOutputString);

                            if (appexitcode != AppReturnCodes.RETCODE_RUNTIMEERROR)
                            {
                                appexitcode = AppReturnCodes.RETCODE_BATTERYLEVEL4;
                            }

                            if (isappcloserequestalreadyqueued == false)
                            {
                                this.CloseOnSuccess();
                            }  
                        }
                    }
                    else if (sdaObj.IsLevel5ReportedMax(CurrentPenDeviceId))
                    {
                        // get the pen type and display a message for the pen type and its battery level
                        CurrentPenDeviceType = sdaObj.GetPenDeviceTypeFromId(CurrentPenDeviceId);

                        // Level 5 goes through the same steps as level 1; only the level string
                        // and the exit code differ.
                        DebugLog.Instance.OutputDbgString("Level5 Reported Max.");

                        SetBatteryStatusText(CommonConstants.Level5String, CurrentPenDeviceType);

                        SetTextBlockBackgroundColor(CommonConstants.Level5String, CurrentPenDeviceType, CurrentPenDeviceId);

                        StylusEventMonitor.Instance.IsBatteryStatusDisplaying = true;

                        ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);

                        if (IsManufacturingTestMode == true)
                        {
                            string manufacturingOutputString = FormatManufacturingString(sdaObj.GetPenTypeString(CurrentPenDeviceType), CurrentPenDeviceId, CommonConstants.Level5String);
                            DebugLog.Instance.WriteOutputToManufacturingFile(manufacturingOutputString);

                            if (appexitcode != AppReturnCodes.RETCODE_RUNTIMEERROR)
                            {
                                appexitcode = AppReturnCodes.RETCODE_BATTERYLEVEL5;
                            }

                            if (isappcloserequestalreadyqueued == false)
                            {
                                this.CloseOnSuccess();
                            }  
                        }
                    }
                }
            }            
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("AnalyzeDataAndShowBatteryStatus Exception" + ex.Message + " " + ex.StackTrace);
                ErrorLog.WriteError("AnalyzeDataAndShowBatteryStatus Exception" + ex.Message + " " + ex.StackTrace);
            }

        }

        /// <summary>
        /// Reads the two log switches from DebugLog once, at load.
        /// </summary>
        private void CheckDebugLoggingEnabled()
        {
            IsDebugLogsEnabled = DebugLog.Instance.IsDebugLogsEnabled();
            IsHidOutputLogsEnabled = DebugLog.Instance.IsHIDOutputLogsEnabled();
        }

        /// <summary>
        /// Clears the analysis helper's counts for one pen; does nothing if the helper is null.
        /// </summary>
        private void ClearAllLevelBatteryLogsDictionary(UInt32 CurrentPenDeviceId)
        {
            if (sdaObj != null)
            {
                sdaObj.ClearAllLevelBatteryLogsDictionary(CurrentPenDeviceId);
            }
        }

        /// <summary>
        /// Shows the cached measuring text, or CommonConstants.PenBatteryMeasuringText when the
        /// resource lookup gave an empty or null string.
        /// </summary>
        private void SetBatteryMeasuringText()
        {            
            if(!String.IsNullOrEmpty(batterymeasuringtext))
            {
                this.PenMeasureTextBlock.Text = batterymeasuringtext; 
            }
            else
            {
                this.PenMeasureTextBlock.Text = CommonConstants.PenBatteryMeasuringText;
            }
        }

        private void ResetBatteryGraphicsImage()
        {
            if(this.imagePenBatteryState != null)
            {
                this.imagePenBatteryState.Source = null;
            }           
        }

        /// <summary>
        /// Restores the prompt with the same empty-or-null fallback, here to a literal English
        /// prompt.
        /// </summary>
        private void ResetBatteryMeasuringText()
        {
            if (!String.IsNullOrEmpty(resetbatterymeasuringtext))
            {
                this.PenMeasureTextBlock.Text = resetbatterymeasuringtext;
            }
            else
            {
                this.PenMeasureTextBlock.Text = "Please touch your pen here.";
            }
            
        }

        private void SetBatteryStatusText(string level, int PenType)
        {
            string batteryStatusText = GetBatteryStatusText(level, PenType);
            this.PenMeasureTextBlock.Text = batteryStatusText;
        }

        /// <summary>
        /// Builds a resource key from the pen type and the level. If the table has no entry or the
        /// lookup fails, it falls back to a built-in English text for the level.
        /// </summary>
        private string GetBatteryStatusText(string level, int PenType)
        {
            string pentypestring = String.Empty;

            // The level part of the key is an underscore plus the level constant in upper case; an
            // unknown level adds nothing.
            switch (level)
            {
                case (CommonConstants.Level1String):
                    pentypestring = "_" + CommonConstants.Level1String.ToUpper();
                    break;

                case (CommonConstants.Level2String):
                    pentypestring = "_" + CommonConstants.Level2String.ToUpper();
                    break;

                case (CommonConstants.Level3String):
                    pentypestring = "_" + CommonConstants.Level3String.ToUpper();
                    break;

                case (CommonConstants.Level4String):
                    pentypestring = "_" + CommonConstants.Level4String.ToUpper();
                    break;

                case (CommonConstants.Level5String):
                    pentypestring = "_" + CommonConstants.Level5String.ToUpper();
                    break;
                default:
                    break;
            }

            string superpentypestring = String.Empty;

            // Only supercap pens add a type part to the key. The two AAAA types and any other type
            // add nothing.
            switch (PenType)
            {
                case (int)ActivePenDeviceTypes.DEVICE_TYPE_MCU_AAAA:
                    {
                        superpentypestring = String.Empty;
                    }
                    break;
                case (int)ActivePenDeviceTypes.DEVICE_TYPE_ASIC_AAAA:
                    {
                        superpentypestring = String.Empty;
                    }
                    break;
                case (int)ActivePenDeviceTypes.DEVICE_TYPE_SUPERCAP_AAAA:     // Super Cap based pen
                    {
                        superpentypestring = "_" + CommonConstants.PenTypeSuffixSCAP.ToUpper();
                    }
                    break;
                default:
                    {
                        superpentypestring = String.Empty;
                    }
                    break;
            }

            string batteryText = String.Empty;
            // Example: a supercap pen at level 2 asks for "BatteryHealthMessage" + "_" + the
            // upper-case SCAP suffix + "_" + the upper-case level-2 constant. An MCU pen at the
            // same level asks for the same key without the suffix part.
            batteryText = ResourceHelper.Instance.GetMachineSpecificString("BatteryHealthMessage" + superpentypestring + pentypestring,
                                                                            isCaltetixMachine);

            // GetMachineSpecificString gives an empty string on a failed lookup and null for a
            // missing key; both reach this fallback. For an unknown level, the switch below leaves
            // the lookup result unchanged.
            if (String.IsNullOrEmpty(batteryText))
            {
                switch (level)
                {
                    case (CommonConstants.Level1String):
                        batteryText = CommonConstants.PenBatteryHealthLevel1;
                        break;

                    case (CommonConstants.Level2String):
                        batteryText = CommonConstants.PenBatteryHealthLevel2;
                        break;

                    case (CommonConstants.Level3String):
                        batteryText = CommonConstants.PenBatteryHealthLevel3;
                        break;

                    case (CommonConstants.Level4String):
                        batteryText = CommonConstants.PenBatteryHealthLevel4;
                        break;

                    case (CommonConstants.Level5String):
                        batteryText = CommonConstants.PenBatteryHealthLevel5;
                        break;
                    default:
                        break;
                }
            }
            return batteryText;
        }

        /// <summary>
        /// Colors the box by level and sets the battery image for supercap and MCU pens; other pen
        /// types get no image. Any exception while building the image sets the exit code to
        /// RETCODE_RUNTIMEERROR, which AnalyzeDataAndShowBatteryStatus then keeps in manufacturing
        /// mode.
        /// </summary>
        private void SetTextBlockBackgroundColor(string level, int PenType, UInt32 CurrentPenDeviceId)
        {
            SolidColorBrush Color = GetTextBlockBackgroundColor(level);

            this.PenMeasureTextBlock.Background = Color;

            // Display the battery image also
            try
            {
                // Supercap pens show the image for the reported level; Caltetix machines use the
                // N-suffixed file for each image.
                if (PenType == (int)ActivePenDeviceTypes.DEVICE_TYPE_SUPERCAP_AAAA)
                {
                    switch (level)
                    {
                        case (CommonConstants.Level1String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"/Images/Pen-battery-1N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"/Images/Pen-battery-1.png", UriKind.Relative));
                            }
                            break;

                        case (CommonConstants.Level2String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-2N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-2.png", UriKind.Relative));
                            }
                            break;

                        case (CommonConstants.Level3String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-3N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-3.png", UriKind.Relative));

                            }
                            break;

                        case (CommonConstants.Level4String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-4N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-4.png", UriKind.Relative));
                            }
                            break;

                        case (CommonConstants.Level5String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-5N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-5.png", UriKind.Relative));
                            }
                            break;
                        default:
                            this.imagePenBatteryState.Source = null;
                            break;
                    }
                }
                else if (PenType == (int)ActivePenDeviceTypes.DEVICE_TYPE_MCU_AAAA)
                {
                    // For MCU pens, only level 1 is passed to HistoryDataAnalysis, which may
                    // return a different level to display; levels 2 to 5 are shown as reported.
                    // The status text set earlier still names the reported level.
                    string levelnew = level;
                    switch (level)
                    {
                        case (CommonConstants.Level1String):
                            levelnew = HistoryDataAnalysis.Instance.PenLevelToDisplay(PenType, CurrentPenDeviceId, level);
                            DebugLog.Instance.OutputDbgString("SetTextBlockBackgroundColor: leveltodisplay = " + levelnew);
                            break;

                        case (CommonConstants.Level2String):
                            levelnew = level;
                            break;

                        case (CommonConstants.Level3String):
                            levelnew = level;
                            break;

                        case (CommonConstants.Level4String):
                            levelnew = level;
                            break;

                        case (CommonConstants.Level5String):
                            levelnew = level;
                            break;

                    }

                    // Same image choice as the supercap branch, keyed on the possibly remapped
                    // level. A result that matches none of the five constants clears the image.
                    switch (levelnew)
                    {
                        case (CommonConstants.Level1String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"/Images/Pen-battery-1N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"/Images/Pen-battery-1.png", UriKind.Relative));
                            }
                            break;

                        case (CommonConstants.Level2String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-2N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-2.png", UriKind.Relative));
                            }
                            break;

                        case (CommonConstants.Level3String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-3N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-3.png", UriKind.Relative));

                            }
                            break;

                        case (CommonConstants.Level4String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-4N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-4.png", UriKind.Relative));
                            }
                            break;

                        case (CommonConstants.Level5String):
                            if (isCaltetixMachine == true)
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-5N.png", UriKind.Relative));
                            }
                            else
                            {
                                this.imagePenBatteryState.Source = new BitmapImage(new Uri(@"Images/Pen-battery-5.png", UriKind.Relative));
                            }
                            break;
                        default:
                            this.imagePenBatteryState.Source = null;
                            break;
                    }

                }
                else
                {
                    // Any other pen type keeps the color and text but gets no image.
                    this.imagePenBatteryState.Source = null;
                    DebugLog.Instance.OutputDbgString("Pen type is not super cap. so skip");
                }
            }
            catch (Exception e)
            {
                // Saved for manufacturing mode, where it overrides the level exit code chosen
                // afterwards.
                appexitcode = AppReturnCodes.RETCODE_RUNTIMEERROR;
                Trace.WriteLine("Exception while setting image " + e.Message);
            }
        }

        private void ResetTextBlockBackgroundColor()
        {
            this.PenMeasureTextBlock.Background = Brushes.LightGray;
        }

        /// <summary>
        /// Levels 1 to 3 are light green, 4 is yellow and 5 is red. Anything else gets the light
        /// gray that ResetTextBlockBackgroundColor also uses.
        /// </summary>
        private SolidColorBrush GetTextBlockBackgroundColor(string level)
        {
            switch (level)
            {
                case (CommonConstants.Level1String):
                    return Brushes.LightGreen;

                case (CommonConstants.Level2String):
                    return Brushes.LightGreen;

                case (CommonConstants.Level3String):
                    return Brushes.LightGreen;

                case (CommonConstants.Level4String):
                    return Brushes.Yellow;

                case (CommonConstants.Level5String):
                    return Brushes.Red;
                default:
                    return Brushes.LightGray;
            }
        }

        /// <summary>
        /// Queues the exit. It sets the guard flag, waits three seconds while the shown result
        /// stays on screen, then shuts down with whatever appexitcode holds at that moment. Because
        /// it is called from the UI thread, the code after the delay resumes on the WPF dispatcher,
        /// where Shutdown is called.
        /// </summary>
        public async Task CloseOnSuccess()
        {
            isappcloserequestalreadyqueued = true;
            await Task.Delay(3000);
            Application.Current.Shutdown(appexitcode);
        }

        /// <summary>
        /// Restores the prompt after the stylus leaves or lifts. DoWork runs on a pool thread: if
        /// no result is showing it returns at once, otherwise it first sleeps three seconds.
        /// RunWorkerCompleted then resets the text, color and flag on the thread that started the
        /// worker, however DoWork ended, including when it threw.
        /// </summary>
        private void ClearDisplayedBatteryStatus()
        {
            BackgroundWorker worker = new BackgroundWorker();
            
            try
            {
                worker.DoWork += new DoWorkEventHandler(delegate(object o, DoWorkEventArgs args)
                {                    
                    // With nothing displayed there is no delay, so the completed handler restores
                    // the prompt right away.
                    if (StylusEventMonitor.Instance.IsBatteryStatusDisplaying == false)
                    {
                        return;
                    }

                    // The delay keeps a shown result on screen for three seconds after the pen
                    // leaves.
                    Thread.Sleep(3000);
                    ResetBatteryMeasuringText();
                    ResetTextBlockBackgroundColor();                    
                    StylusEventMonitor.Instance.IsBatteryStatusDisplaying = false;
                });

                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(object o, RunWorkerCompletedEventArgs args)
                {
                    ResetBatteryMeasuringText();
                    ResetTextBlockBackgroundColor();
                    StylusEventMonitor.Instance.IsBatteryStatusDisplaying = false;
                });

                worker.RunWorkerAsync();
            }
            catch (Exception e)
            {
                // This catch covers only wiring and starting the worker; exceptions inside DoWork
                // arrive in RunWorkerCompleted instead.
                ErrorLog.WriteError("Exception in WritePenValuesAsync : " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// The literal title is used only if the lookup throws; an empty or null result is assigned
        /// as it is.
        /// </summary>
        private void SetMainWindowTitle(bool isCaltetixMachine)
        {
            try
            {
                string labelName = ResourceHelper.Instance.GetMachineSpecificString("MainWindow_Title", isCaltetixMachine);
                this.Title = labelName;
            }
            catch (Exception)
            {
                ErrorLog.WriteError("Exception in SetMainWindowTitle()");
                this.Title = "Evritra Active Pen Battery - Measure and Settings";
            }            
        }

        /// <summary>
        /// Looks up the control name plus "_Text", for example "PenBatteryMeasureLabel_Text". If
        /// that gives an empty or null string, it falls back to GetLabelDefaultText. A name without
        /// a default, such as PenMeasureTextBlock, ends up with empty text.
        /// </summary>
        private void SetLabelText(bool isCaltetixMachine, TextBlock obj, string labelName)
        {
            try
            {
                string machineSpecificLabelText = ResourceHelper.Instance.GetMachineSpecificString(labelName + "_Text", isCaltetixMachine);
                if (String.IsNullOrEmpty(machineSpecificLabelText))
                {                    
                    machineSpecificLabelText = GetLabelDefaultText(labelName);
                }
                obj.Text = machineSpecificLabelText;
            }
            catch (Exception e)
            {
                ErrorLog.WriteError("Exception in SetLabelText() : " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Same pattern for radio buttons, with Content as the target and
        /// GetRadioControlDefaultText as the fallback.
        /// </summary>
        private void SetRadioControlText(bool isCaltetixMachine, RadioButton obj, string radioBtnName)
        {
            try
            {
                string machineSpecificLabelText = ResourceHelper.Instance.GetMachineSpecificString(radioBtnName + "_Text", isCaltetixMachine);
                if (String.IsNullOrEmpty(machineSpecificLabelText))
                {                    
                    machineSpecificLabelText = GetRadioControlDefaultText(radioBtnName);
                }
                obj.Content = machineSpecificLabelText;
            }            
            catch (Exception e)
            {
                ErrorLog.WriteError("Exception in SetRadioControlText() : " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Same pattern for buttons, falling back to GetButtonControlDefaultText.
        /// </summary>
        private void SetButtonText(bool isCaltetixMachine, Button obj, string BtnName)
        {
            try
            {
                string machineSpecificLabelText = ResourceHelper.Instance.GetMachineSpecificString(BtnName + "_Text", isCaltetixMachine);
                if (String.IsNullOrEmpty(machineSpecificLabelText))
                {                    
                    machineSpecificLabelText = GetButtonControlDefaultText(BtnName);
                }
                obj.Content = machineSpecificLabelText;
            }
            catch (Exception e)
            {
                ErrorLog.WriteError("Exception in SetButtonControlText() : " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Each control's XAML Name is the stem of its resource key, so renaming a control in XAML
        /// changes which string it gets.
        /// </summary>
        private void InitWindowControls()
        {
            SetMainWindowTitle(isCaltetixMachine);

            SetLabelText(isCaltetixMachine, this.PenBatteryMeasureLabel, this.PenBatteryMeasureLabel.Name);
            SetLabelText(isCaltetixMachine, this.EnableLowBatteryNotifyLabel, this.EnableLowBatteryNotifyLabel.Name);
            SetLabelText(isCaltetixMachine, this.PenMeasureTextBlock, this.PenMeasureTextBlock.Name);

            SetRadioControlText(isCaltetixMachine, this.LowBatteryNotifier_Enabled, this.LowBatteryNotifier_Enabled.Name);
            SetRadioControlText(isCaltetixMachine, this.LowBatteryNotifier_Disabled, this.LowBatteryNotifier_Disabled.Name);

            SetButtonText(isCaltetixMachine, this.BTN_OK, this.BTN_OK.Name);
            SetButtonText(isCaltetixMachine, this.BTN_CANCEL, this.BTN_CANCEL.Name);

            // Sets the radio selection from the stored setting once all the text is in place.
            SetRadioControlChecked();

            SetAppVersionDisplayText();
        }

        /// <summary>
        /// Caches the measuring text and the prompt. The prompt uses the same key SetLabelText used
        /// for PenMeasureTextBlock.
        /// </summary>
        private void InitCommonResourceStrings()
        {
            this.batterymeasuringtext = ResourceHelper.Instance.GetMachineSpecificString("BatteryMeasuringMessage_Text", isCaltetixMachine);
            this.resetbatterymeasuringtext = ResourceHelper.Instance.GetMachineSpecificString("PenMeasureTextBlock_Text", isCaltetixMachine);
        }

        /// <summary>
        /// Built-in English fallbacks keyed by control name; unknown names return an empty string.
        /// </summary>
        private string GetLabelDefaultText(string labelname)
        {
            switch (labelname)
            {
                case "PenBatteryMeasureLabel":
                    return "Hold your TalneVel Active Pen in this box to check its battery status";

                case "EnableLowBatteryNotifyLabel":
                    return "Enable low battery notifications for my TalneVel Active Pen";
            }
            return String.Empty;
        }

        private string GetRadioControlDefaultText(string labelname)
        {
            switch (labelname)
            {
                case "LowBatteryNotifier_Enabled":
                    return "Enable";

                case "LowBatteryNotifier_Disabled":
                    return "Disable";
            }
            return String.Empty;
        }

        private string GetButtonControlDefaultText(string labelname)
        {
            switch (labelname)
            {
                case "BTN_OK":
                    return "OK";

                case "BTN_CANCEL":
                    return "Cancel";
            }
            return String.Empty;
        }

        /// <summary>
        /// The two Checked handlers always leave the flags opposite, matching the radio pair.
        /// </summary>
        private void LowBatteryNotifier_Enabled_Checked(object sender, RoutedEventArgs e)
        {
            IsEnableLowBatteryNotifyChecked = true;
            IsDisableLowBatteryNotifyChecked = false;
        }

        private void LowBatteryNotifier_Disabled_Checked(object sender, RoutedEventArgs e)
        {
            IsEnableLowBatteryNotifyChecked = false;
            IsDisableLowBatteryNotifyChecked = true;
        }

        /// <summary>
        /// Cancel exits without saving the setting.
        /// </summary>
        private void BTN_CANCEL_Click(object sender, RoutedEventArgs e)
        {
            appexitcode = AppReturnCodes.RETCODE_OPERATORCLOSED_CANCEL;
            Application.Current.Shutdown(appexitcode); 
        }

        /// <summary>
        /// Passes only the enable flag to SetLowBatteryNotificationRegistry, then exits with
        /// RETCODE_OPERATORCLOSED_OK.
        /// </summary>
        private void BTN_OK_Click(object sender, RoutedEventArgs e)
        {   
            Boolean IsNotifyChecked = false;

            IsNotifyChecked = IsEnableLowBatteryNotifyChecked;

            cmnUtils.SetLowBatteryNotificationRegistry(IsNotifyChecked);

            appexitcode = AppReturnCodes.RETCODE_OPERATORCLOSED_OK;
            Application.Current.Shutdown(appexitcode);
        }
        #region Getting and Setting Low Battery Notification Controls' Values

        /// <summary>
        /// Shows "V " plus the version from cmnUtils, for example "V 1.2.3". An empty version
        /// leaves the text as set in XAML.
        /// </summary>
        private void SetAppVersionDisplayText()
        {
            string AppVersion = cmnUtils.GetPBNAppVersion();
            if (!String.IsNullOrEmpty(AppVersion))
            {
                this.AppVersionContainer.Text = "V " + AppVersion;
            }
        }

        /// <summary>
        /// IsAllLevelMsgDisplayAllowed is called with argument 1, and its result chooses which
        /// radio button starts checked.
        /// </summary>
        private void SetRadioControlChecked()
        {            
            Boolean IsLowBatteryUserNotifyEnabled = cmnUtils.IsAllLevelMsgDisplayAllowed(1);
            if (IsLowBatteryUserNotifyEnabled == true)
            {
                this.LowBatteryNotifier_Enabled.IsChecked = true;
            }
            else
            {
                this.LowBatteryNotifier_Disabled.IsChecked = true;
            }
        }

        #endregion

        #region For Manufacturing Team

        /// <summary>
        /// Creates the timer on first use; otherwise it only changes the interval. In both cases
        /// the timer restarts with AutoReset on. Elapsed fires on a thread-pool thread, not on the
        /// UI thread.
        /// </summary>
        private void UpdateLocalBatteryLogTimer(double milliSecsToWait)
        {
            if (LocalBatteryLoggingTimer == null)
            {
                LocalBatteryLoggingTimer = new System.Timers.Timer(milliSecsToWait);
                LocalBatteryLoggingTimer.Elapsed += new ElapsedEventHandler(LocalBatteryLoggingTimer_Elapsed);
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
        /// Stops the timer before deciding, so no new tick overlaps the decision.
        /// </summary>
        private void LocalBatteryLoggingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LocalBatteryLoggingTimer.Enabled = false;
            LocalBatteryLoggingTimer.Stop();

            DebugLog.Instance.OutputDbgString("LocalBatteryLoggingTimer_Elapsed Timer fired...");

            DecideAndUpdateLocalBatteryLog(g_currentPenDeviceId);
        }

        /// <summary>
        /// Reads the g_currentPenDeviceId field rather than its parameter. While the id is 0, a
        /// no-data line is written and the timer restarts, giving about one line per second. Once
        /// any id has arrived, the timer is stopped, disposed and cleared, and the result line
        /// comes from AnalyzeDataAndShowBatteryStatus instead. Any exception here is ignored.
        /// </summary>
        private void DecideAndUpdateLocalBatteryLog(UInt32 CurrentPenDeviceId)
        {
            try
            {
                if(g_currentPenDeviceId == 0)
                {
                    DebugLog.Instance.WriteOutputToManufacturingFile(CommonConstants.ManufacturingTestNoDataStr);

                    LocalBatteryLoggingTimer.Enabled = true;
                    LocalBatteryLoggingTimer.AutoReset = true;
                    LocalBatteryLoggingTimer.Start();
                }
                else
                {
                    LocalBatteryLoggingTimer.Enabled = false;
                    LocalBatteryLoggingTimer.Stop();
                    LocalBatteryLoggingTimer.Dispose();
                    LocalBatteryLoggingTimer = null;
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Example: pen type "X", serial 42 and level text L give "[PenTypeLabel = X]", a tab,
        /// "[PenSerialNumLabel = 42]", a tab, "[PenBatteryLevelLabel = L]", where each label is the
        /// value of the CommonConstants label.
        /// </summary>
        private string FormatManufacturingString(string pentype, UInt32 penserial, string batterylevel)
        {
            string logstr = "[" + CommonConstants.PenTypeLabel + " = " + pentype + "]\t" + "[" + CommonConstants.PenSerialNumLabel + " = " + Convert.ToString(penserial) + "]\t" + "[" + CommonConstants.PenBatteryLevelLabel + " = " + batterylevel + "]";
                    
            return logstr;
        }

        #endregion

        /// <summary>
        /// Finger touches on the box only restore the prompt. They never set the stylus flags, so
        /// touch alone does not make MessageProc count battery packets.
        /// </summary>
        private void PenMeasureTextBlock_TouchDown(object sender, TouchEventArgs e)
        {
            ResetBatteryMeasuringText();
        }

        private void PenMeasureTextBlock_TouchUp(object sender, TouchEventArgs e)
        {
            ResetBatteryMeasuringText();
        }

        private void PenMeasureTextBlock_TouchEnter(object sender, TouchEventArgs e)
        {
            ResetBatteryMeasuringText();
        }

        private void PenMeasureTextBlock_TouchLeave(object sender, TouchEventArgs e)
        {
            ResetBatteryMeasuringText();
        }

        private void PenMeasureTextBlock_TouchMove(object sender, TouchEventArgs e)
        {
            ResetBatteryMeasuringText();
        }

        /// <summary>
        /// Centers the window when it is initialized, before Loaded runs.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            SetWindowStartupPosition();
        }
    }
}
