/*
 * Short names for the five standard Windows registry root hives, one name per value.
 */
using System.Management;
using System.Security.Principal;

namespace PenBatterySettings.Common
{
    public enum RegistryKeyHive
    {
        HKCR, //HKEY_CLASSES_ROOT
        HKLM, //HKEY_LOCAL_MACHINE
        HKU, //HKEY_USERS
        HKCU, //HKEY_CURRENT_USER
        HKCC //HKEY_CURRENT_CONFIG
    }

}
