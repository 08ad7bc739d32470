/*
 * Declares native entry points: registration with a pen-events library, and the user32 window
 * lookup and message send.
 */
using System;
using System.Runtime.InteropServices;

namespace PenBatteryNotifier
{
    public class InteropHelper
    {
        /// <summary>
        /// The window handle is passed as a 32-bit int, and the log folder path is marshalled as a
        /// BSTR.
        /// </summary>
        [DllImport("PenEventslib.dll", EntryPoint = "RegisterForPenEventsNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RegisterForPenEventsNotification(int handle, bool IsHidOutputEnabled, [In, MarshalAs(UnmanagedType.BStr)] string DebugLogFolderPath);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hwnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns IntPtr.Zero when no window matches; SetLastError lets Marshal.GetLastWin32Error
        /// report why.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);
    }
}
