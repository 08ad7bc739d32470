/*
 * Holds shared string constants: registry locations and value names for notification settings and
 * app state, a pipe name and a command string, command-line words for launching and telling
 * releases apart, and the settings executable name. Every member is a compile-time const, so any
 * assembly that references them embeds the values when it is compiled and only sees changes after
 * it is rebuilt.
 */
namespace PenBatteryNotifier
{
    public class CommonConstants
    {
        public const string Level1String = "Level1";
        public const string Level2String = "Level2";
        public const string Level3String = "Level3";
        public const string Level4String = "Level4";
        public const string Level5String = "Level5";

        /// <summary>
        /// Written without a hive, so the caller picks the root key this path is opened under.
        /// </summary>
        public const string RegSubKeyRootPath = @"SOFTWARE\Evritra\LowBatteryNotifier";
        public const string RegSubKeyMCUAAAA = @"MCU-AAAA";
        public const string RegSubKeySuperCap = @"SuperCap";

        public const string RegKeyAllowAllBattMsg = "AllowAllBatteryLevelMsg";
        public const string RegKeyAllowLevel5BattMsg = "AllowLevel5LowBattMsg";
        public const string RegKeyAllowLevel4BattMsg = "AllowLevel4LowBattMsg";
        public const string RegKeyAllowLevel1BattMsg = "AllowLevel1LowBattMsg";

        public const string RegKeyAppReleaseVersion = "Release";
        public const string RegKeyPBNAppVersion = "PBN_Version";
        public const string RegKeyDonotShowSCAPIntro = "DoNotShowSCAPIntro";
        public const string RegKeySCAPIntroScreenLastDisplayTime = "SCAPIntroScrLastDisplayTime";

        // Pipe Name
        public const string pipename = "PBNCommPipe";
        public const string endpipestr = "endcmdl";
        // App launches
        public const string release1launch = "/start release1";
        public const string release2launch = "/start release2";
        // App Release Part
        public const string release1part = "Release1";
        public const string release2part = "Release2";

        public const string appcmdlinetaskschd = "tasksh";
        public const string appcmdlineinstaller = "installer";

        // Apps to launch
        public const string AppName_PenBatterySettings = "PenBatterySettings.exe";
    }
}
