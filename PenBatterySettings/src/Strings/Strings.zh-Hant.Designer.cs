namespace PenBatterySettings.Strings {
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;
    
    
    [DebuggerNonUserCode]
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class zh_Hant {
        
        private static ResourceManager resourceMan;
        
        private static CultureInfo resourceCulture;
        
        internal zh_Hant() {
        }
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager {
            get {
                if (ReferenceEquals(resourceMan, null)) {
                    resourceMan = new ResourceManager("PenBatterySettings.Strings.zh-Hant", typeof(zh_Hant).Assembly);
                }
                return resourceMan;
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
        
        internal static string BatteryHealthMessage_LEVEL1 {
            get { return ResourceManager.GetString("BatteryHealthMessage_LEVEL1", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_LEVEL2 {
            get { return ResourceManager.GetString("BatteryHealthMessage_LEVEL2", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_LEVEL3 {
            get { return ResourceManager.GetString("BatteryHealthMessage_LEVEL3", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_LEVEL4 {
            get { return ResourceManager.GetString("BatteryHealthMessage_LEVEL4", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_LEVEL5 {
            get { return ResourceManager.GetString("BatteryHealthMessage_LEVEL5", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_SCAP_LEVEL1 {
            get { return ResourceManager.GetString("BatteryHealthMessage_SCAP_LEVEL1", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_SCAP_LEVEL2 {
            get { return ResourceManager.GetString("BatteryHealthMessage_SCAP_LEVEL2", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_SCAP_LEVEL3 {
            get { return ResourceManager.GetString("BatteryHealthMessage_SCAP_LEVEL3", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_SCAP_LEVEL4 {
            get { return ResourceManager.GetString("BatteryHealthMessage_SCAP_LEVEL4", resourceCulture); }
        }
        
        internal static string BatteryHealthMessage_SCAP_LEVEL5 {
            get { return ResourceManager.GetString("BatteryHealthMessage_SCAP_LEVEL5", resourceCulture); }
        }
        
        internal static string BatteryMeasuringMessage_Text {
            get { return ResourceManager.GetString("BatteryMeasuringMessage_Text", resourceCulture); }
        }
        
        internal static string BTN_CANCEL_Text {
            get { return ResourceManager.GetString("BTN_CANCEL_Text", resourceCulture); }
        }
        
        internal static string BTN_OK_Text {
            get { return ResourceManager.GetString("BTN_OK_Text", resourceCulture); }
        }
        
        internal static string EnableLowBatteryNotifyLabel_Text {
            get { return ResourceManager.GetString("EnableLowBatteryNotifyLabel_Text", resourceCulture); }
        }
        
        internal static string LowBatteryNotifier_Disabled_Text {
            get { return ResourceManager.GetString("LowBatteryNotifier_Disabled_Text", resourceCulture); }
        }
        
        internal static string LowBatteryNotifier_Enabled_Text {
            get { return ResourceManager.GetString("LowBatteryNotifier_Enabled_Text", resourceCulture); }
        }
        
        internal static string MainWindow_Title {
            get { return ResourceManager.GetString("MainWindow_Title", resourceCulture); }
        }
        
        internal static string CALTETIX_MainWindow_Title {
            get { return ResourceManager.GetString("CALTETIX_MainWindow_Title", resourceCulture); }
        }
        
        internal static string PenBatteryMeasureLabel_Text {
            get { return ResourceManager.GetString("PenBatteryMeasureLabel_Text", resourceCulture); }
        }
        
        internal static string PenMeasureTextBlock_Text {
            get { return ResourceManager.GetString("PenMeasureTextBlock_Text", resourceCulture); }
        }
    }
}
