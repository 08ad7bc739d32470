/*
 * Declares the native PenEventslib.dll export that registers a handle for pen event notifications,
 * passing the HID-output flag and the debug log folder as a BSTR.
 */
using System.Runtime.InteropServices;

namespace PenBatterySettings.Common
{
    public class InteropHelper
    {
        [DllImport("PenEventslib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterForPenEventsNotification")]
        public static extern int RegisterForPenEventsNotification(int handle, bool IsHidOutputEnabled, [In, MarshalAs(UnmanagedType.BStr)] string DebugLogFolderPath);
    }
}
