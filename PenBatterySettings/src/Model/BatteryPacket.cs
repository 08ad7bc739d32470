using System.Runtime.InteropServices;

namespace PenBatterySettings.Model
{
    /// <summary>
    /// The battery report the pen driver posts with each battery-level message, in CoTaskMem
    /// memory; the receiver copies it out with Marshal.PtrToStructure and frees the block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BatteryPacket
    {
        public int m_penBatteryLevel;
        public int m_penBatteryValue;
        public uint m_penDeviceId;
        public int m_penDeviceType;
        public int m_penVendorID;
    }
}
