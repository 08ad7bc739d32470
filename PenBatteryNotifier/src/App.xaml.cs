/*
 * Keeps the WPF application running after unhandled UI-thread exceptions by logging them, and
 * shuts it down when the Windows session ends. It also declares serializable data shapes: pen
 * battery readings, and per-pen, per-level low-battery notification state. Every value, including
 * times and flags, is held as a string.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PenBatteryNotifier
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF from terminating the process.
            e.Handled = true;
            ErrorLog.WriteError("Application exception : " + e.Exception.Message + " " + e.Exception.StackTrace);
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // The event is not cancelled, so the session can end and the app closes with it.
            Application.Current.Shutdown();
        }
    }

    [Serializable]
    public class AppResponse
    {
        /// <summary>
        /// Holds one entry per pen, each carrying its own list of level notification states.
        /// </summary>
        public List<LowBatteryNotifyTimeRecords> LowBatteryNotifyTime { get; set; }
        public string DailyBatteryStatusLastLoggedTime { get; set; }
        public string LocalBatteryLastLoggedTime { get; set; }

    }

    [Serializable]
    public class PenBatteryLevelsCollection
    {
        public List<PenBatteryLevelsRecord> PenRecords { get; set; }
    }

    [Serializable]
    public class PenBatteryLevelsRecord
    {
        public string PenDeviceId { get; set; }
        public string PenBatteryLevel { get; set; }
        public string PenLastUsedTimeTicks { get; set; }
        public string PenLastUsedDateTime { get; set; }
    }

    [Serializable]
    public class LowBatteryNotifyTimeRecords
    {
        public string PenDeviceId { get; set; }
        public List<LowBatteryNotifyTimeElements> LowBatteryNotifyElements { get; set; }
    }

    [Serializable]
    public class LowBatteryNotifyTimeElements
    {
        public string Level { get; set; }
        /// <summary>
        /// This is a string flag rather than a bool, so readers must parse it.
        /// </summary>
        public string IsLevelBatteryUserNotified { get; set; }
        public string LevelBatteryUserNotifyTime { get; set; }
    }
}
