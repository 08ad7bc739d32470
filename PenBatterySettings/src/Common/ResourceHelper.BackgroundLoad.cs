using System;
using System.Text;
using System.Resources;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace PenBatterySettings.Common
{
    public partial class ResourceHelper
    {
        /// <summary>
        /// Created lazily by the Instance getter; every caller shares this one object for the life
        /// of the process.
        /// </summary>
        private static ResourceHelper instance = null;
        private static CommonUtils cmnUtils = null;
        /// <summary>
        /// Set only inside the background task started by InitResourceHelper, which the
        /// constructor waits for.
        /// </summary>
        private bool isresourceHelperInitSuccess = false;
        private string currentUiCultureName = string.Empty;
        private string[] supportedCultureNames = new string[] { "en-US", "de-DE", "fr-FR", "es-ES", "zh-CN", "ja-JP", "pt-BR", "it-IT", "ro-RO", "ar-SA", "hi-IN",
                                                                "bg-BG", "cs-CZ", "da-DK", "de-CH", "el-GR", "en-GB", "en-IE", "es-MX", "et-EE", "fi-FI",
                                                                "fr-BE", "fr-CA", "fr-CH", "he-IL", "hr-HR", "hu-HU", "id-ID", "it-CH", "lt-LT", "lv-LV",
                                                                "nb-NO", "nl-BE", "nl-NL", "pl-PL", "pt-PT", "ru-RU", "sk-SK", "sl-SI", "sr-Latn-CS", "sv-SE", 
                                                                "th-TH", "tr-TR" };
        /// <summary>
        /// Private so that the only way in is through Instance. A MissingManifestResourceException
        /// leads to one more attempt with en-US; any other exception is logged and the object is
        /// left uninitialised.
        /// </summary>
        private ResourceHelper()
        {
            try
            {
                InitResourceHelper();
            }
            catch (MissingManifestResourceException)
            {
                // Likely the UI language is not supported.
                currentUiCultureName = "en-US";
                DebugLog.Instance.OutputDbgString("Missing Manifest resource exception. Defaulting to en-US language...");
                // A second MissingManifestResourceException thrown here is not caught by the
                // handler below and leaves the constructor.
                InitResourceHelper();
            }
            catch (Exception e)
            {
                DebugLog.Instance.WriteLogMessage("ResourceManager load string exception : " +  e.Message + " "+ e.StackTrace);
                ErrorLog.WriteError("ResourceManager load string exception : " +  e.Message + " "+ e.StackTrace);
            }
        }

        /// <summary>
        /// Runs the loading on a task and waits for it. A MissingManifestResourceException thrown
        /// inside the task reaches the constructor's catch block; other exceptions are logged there.
        /// </summary>
        private void InitResourceHelper()
        {
            var asyncInit = Task.Factory.StartNew(() =>
            {
                // Cleared at the start of each run, so a retry begins from a failed state until
                // SwitchResourceManager reports success.
                isresourceHelperInitSuccess = false;
                try
                {
                    cmnUtils = new CommonUtils();
                    if(cmnUtils != null)
                    {
                        // Keeps the en-US value the constructor assigns before a retry.
                        if (string.IsNullOrEmpty(currentUiCultureName))
                        {
                            currentUiCultureName = CultureInfo.CurrentUICulture.Name;
                        }
                        SwitchResourceManager();
                        // Updated resources are checked only once the resource manager for the
                        // current culture has loaded.
                        if(IsResourceHelperInitSuccess())
                        {
                            CheckForUpdatedResources();
                        }
                    }
                }
                catch (MissingManifestResourceException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    DebugLog.Instance.WriteLogMessage("Exception : " + e.Message + " " + e.StackTrace);
                    ErrorLog.WriteError("Exception : " + e.Message + " " + e.StackTrace);
                }
            });
            asyncInit.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Without a lock, two threads reaching this getter at the same time can each build their
        /// own instance.
        /// </summary>
        public static ResourceHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ResourceHelper();                    
                }

                return instance;
            }
        }

        /// <summary>
        /// Returns false when the load failed.
        /// </summary>
        public bool IsResourceHelperInitSuccess()
        {
            return isresourceHelperInitSuccess;
        }

        /// <summary>
        /// Looks up resourceName in the Caltetix string table when isCaltetixMachine is true and in
        /// the default table otherwise. Returns an empty string for a null or empty name or when
        /// the lookup throws, and null when the table has no such key.
        /// </summary>
        public string GetMachineSpecificString(string resourceName, Boolean isCaltetixMachine)
        {
            String retMachineSpecificString = String.Empty;
            if (String.IsNullOrEmpty(resourceName))
            {
                DebugLog.Instance.WriteLogMessage("Program Error - Invalid Resource string searched...");
                return retMachineSpecificString;
            }
            
            // A new ResourceManager is built on every call instead of being cached.
            System.Resources.ResourceManager resourceManager = null;
            if (isCaltetixMachine)
            {
                resourceManager = new ResourceManager("PenBatterySettings.Strings_Caltetix", Assembly.GetExecutingAssembly());
            }
            else
            {
                resourceManager = new ResourceManager("PenBatterySettings.Strings", Assembly.GetExecutingAssembly());
            }

            try
            {
                // Uses the current thread's UI culture and falls back to the neutral resources
                // when no culture-specific entry exists.
                retMachineSpecificString = resourceManager.GetString(resourceName);
            }
            catch (Exception e)
            {
                DebugLog.Instance.WriteLogMessage("ResourceManager load string exception for " + resourceName + " : " + e.Message + " " + e.StackTrace);
                ErrorLog.WriteError("ResourceManager load string exception for " + resourceName + " : " + e.Message + " " + e.StackTrace);
            }
            
            // Logs the outcome even when the lookup failed, so an empty value in the log marks a
            // failed or missing key.
            DebugLog.Instance.WriteLogMessage("Machine specific resource loaded = " + retMachineSpecificString);
            return retMachineSpecificString;
        }
        public string GetCurrentUiCultureName()
        {
            return this.currentUiCultureName;
        }
    }
}
