/*
 * Defines custom window message codes above WM_USER (0x0400) for pen range entry and exit, barrel
 * button press and release, and five battery levels; each value is WM_USER plus 1 to 9.
 */
namespace PenBatterySettings.Common
{    
    public class PenBatteryUserMessages
    {
        public const int WM_USER = 0x0400; //1024  
        public const int WM_USER_PEN_IN_RANGE = WM_USER + 1; //1025
        public const int WM_USER_PEN_OUT_OF_RANGE = WM_USER + 2;//1026
        public const int WM_USER_BARREL_BUTTON_PRESS = WM_USER + 3;//1027
        public const int WM_USER_BARREL_BUTTON_RELEASE = WM_USER + 4;//1028
        public const int WM_USER_BATTERY_LEVEL_1 = WM_USER + 5; //1029  
        public const int WM_USER_BATTERY_LEVEL_2 = WM_USER + 6; //1030 
        public const int WM_USER_BATTERY_LEVEL_3 = WM_USER + 7; //1031
        public const int WM_USER_BATTERY_LEVEL_4 = WM_USER + 8; //1032  
        public const int WM_USER_BATTERY_LEVEL_5 = WM_USER + 9; //1033   
    }    
}
