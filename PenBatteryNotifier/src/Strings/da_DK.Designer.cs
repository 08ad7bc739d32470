namespace PenBatteryNotifier.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class da_DK {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal da_DK() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PenBatteryNotifier.Strings.da-DK", typeof(da_DK).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_ActivePenNotSupported {
            get {
                return ResourceManager.GetString("Message_ActivePenNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_BalloonDisplayMsgBody_LEVEL5 {
            get {
                return ResourceManager.GetString("Message_BalloonDisplayMsgBody_LEVEL5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_BalloonDisplayMsgBody_SCAP_LEVEL1 {
            get {
                return ResourceManager.GetString("Message_BalloonDisplayMsgBody_SCAP_LEVEL1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_BalloonDisplayMsgBody_SCAP_LEVEL4 {
            get {
                return ResourceManager.GetString("Message_BalloonDisplayMsgBody_SCAP_LEVEL4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_BalloonDisplayMsgBody_SCAP_LEVEL5 {
            get {
                return ResourceManager.GetString("Message_BalloonDisplayMsgBody_SCAP_LEVEL5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_BalloonDisplayTitle {
            get {
                return ResourceManager.GetString("Message_BalloonDisplayTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_BalloonDisplayTitle_SCAP {
            get {
                return ResourceManager.GetString("Message_BalloonDisplayTitle_SCAP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_BatteryReplaceInstruction {
            get {
                return ResourceManager.GetString("Message_BatteryReplaceInstruction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_DoNotShowCheck {
            get {
                return ResourceManager.GetString("Message_DoNotShowCheck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_OldWintabDriverInstalled {
            get {
                return ResourceManager.GetString("Message_OldWintabDriverInstalled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_PenBatteryReplaced {
            get {
                return ResourceManager.GetString("Message_PenBatteryReplaced", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_PenNotUsedRecently {
            get {
                return ResourceManager.GetString("Message_PenNotUsedRecently", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_SCAPIntroScreen_Description {
            get {
                return ResourceManager.GetString("Message_SCAPIntroScreen_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_SCAPIntroScreen_DoNotShowMessage {
            get {
                return ResourceManager.GetString("Message_SCAPIntroScreen_DoNotShowMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        ///</summary>
        internal static string Message_SCAPIntroScreen_Title {
            get {
                return ResourceManager.GetString("Message_SCAPIntroScreen_Title", resourceCulture);
            }
        }
    }
}
