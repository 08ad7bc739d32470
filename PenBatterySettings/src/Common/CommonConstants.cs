/*
 * Shared string constants: path fragments for per-user data folders, battery level tags and their
 * user-facing messages, the registry layout for the notification switches, and the labels and file
 * name used by manufacturing mode output.
 */
namespace PenBatterySettings.Common {
    public class CommonConstants {

        /// <summary>
        /// Leading and trailing backslashes let these fragments sit directly between a user folder
        /// and a package name when concatenated.
        /// </summary>
        public const string c_StrAppDataFolderPath = "\\AppData\\Local\\Evritra\\";
        public const string c_StrAppDataFolderPathCALTETIX = "\\AppData\\Local\\CALTETIX\\";
        public const string c_StrLocalStateFolder = "\\LocalState\\";

        public const string Level0String = "LEVEL0";
        public const string Level1String = "LEVEL1";
        public const string Level2String = "LEVEL2";
        public const string Level3String = "LEVEL3";
        public const string Level4String = "LEVEL4";
        public const string Level5String = "LEVEL5";

        /// <summary>
        /// Levels 1 to 3 share one text and only 4 and 5 warn, so a higher level number means a
        /// lower charge.
        /// </summary>
        public const string PenBatteryHealthLevel1 = "Battery health is good.";
        public const string PenBatteryHealthLevel2 = "Battery health is good.";
        public const string PenBatteryHealthLevel3 = "Battery health is good.";
        public const string PenBatteryHealthLevel4 = "Battery is low!";
        public const string PenBatteryHealthLevel5 = "Battery is very low!";

        public const string PenBatteryMeasuringText = "Measuring...";
        public const string PenBatteryTouchHereText = "Please touch your pen here.";

        /// <summary>
        /// Relative subkey with no hive; CommonUtils appends a pen-specific subkey such as MCU-AAAA
        /// or SuperCap after a backslash.
        /// </summary>
        public const string RegSubKeyRootPath = "SOFTWARE\\Evritra\\LowBatteryNotifier";
        public const string RegSubKeyMCUAAAA = "MCU-AAAA";
        public const string RegSubKeySuperCap = "SuperCap";

        /// <summary>
        /// Value names stored under a pen subkey; CommonUtils reads and writes
        /// AllowAllBatteryLevelMsg as the text True or False.
        /// </summary>
        public const string RegKeyAllowAllBattMsg = "AllowAllBatteryLevelMsg";
        public const string RegKeyAllowLevel5BattMsg = "AllowLevel5LowBattMsg";
        public const string RegKeyAllowLevel4BattMsg = "AllowLevel4LowBattMsg";
        public const string RegKeyAllowLevel1BattMsg = "AllowLevel1LowBattMsg";

        /// <summary>
        /// Read from the root subkey itself, not from a pen subkey.
        /// </summary>
        public const string RegKeyPBNAppVersion = "PBN_Version";

        public const string PenTypeSuffixSCAP = "SCAP";

        //-------------------------------------------------------
        //Manufacturing mode
        //-------------------------------------------------------
        public const string ManufacturingModeCmdArg = "mfg";//cmd line arg
        public const string ManufacturingLogFileName = "PenOutput.txt";
        public const string ManufacturingTestNoDataStr = "No Pen data found.";
        public const string PenTypeLabel = "Type";
        public const string PenSerialNumLabel = "SerialNumber";
        public const string PenBatteryLevelLabel = "BatteryLevel";
        /// <summary>
        /// Same text as RegSubKeyMCUAAAA; CommonUtils.GetRegistryPath maps the ASIC pen type to
        /// that MCU-AAAA subkey.
        /// </summary>
        public const string PenTypeMCUAAAA = "MCU-AAAA";
        public const string PenTypeASICAAAA = "ASIC-AAAA";
        public const string PenTypeSuperCap = "SuperCap";
    }

}
