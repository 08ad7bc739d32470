/*
 * Numeric pen device type codes, with zero reserved as the invalid value.
 */
namespace PenBatterySettings.Model
{
    public enum ActivePenDeviceTypes
    {
        DEVICE_TYPE_INVALID = 0,
        DEVICE_TYPE_MCU_AAAA = 1,
        DEVICE_TYPE_ASIC_AAAA = 2,
        DEVICE_TYPE_SUPERCAP_AAAA = 3
    }
}
