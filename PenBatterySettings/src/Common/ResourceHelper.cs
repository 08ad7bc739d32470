/*
 * Provides localized UI strings through one lazily created instance that wraps a ResourceManager.
 * The private constructor runs InitializeResourceHelper once, which binds the manager to a base
 * name built from the current UI culture and probes it with one lookup, then records the outcome
 * in a flag. GetMachineSpecificString checks that flag, then resolves the resource id and the
 * culture from its boolean argument before looking the string up. The IsCaltetixMachine property
 * only stores a flag, and no method here reads it.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Resources;


namespace PenBatterySettings.Common
{
    public class ResourceHelper
    {
        #region Public Methods
        /// <summary>
        /// Returns an empty string when initialization failed. For the Caltetix case the id gains
        /// the "CALTETIX_" prefix and the lookup uses ja-JP whatever the UI culture, e.g.
        /// "MainWindow_Title" becomes "CALTETIX_MainWindow_Title".
        /// </summary>
        public string GetMachineSpecificString(string msgId, bool IsCaltetixMachine)
        {
            string resStr = string.Empty;

            if ((null != resMan) && (IsResourceManagerInitSuccess))
            {
                // Id and culture are resolved separately from the same flag, and
                // ResourceManager.GetString returns null rather than an empty string when the
                // resolved id has no entry.
                resStr = resMan.GetString(ResolveMachineSpecificMsgId(msgId, IsCaltetixMachine), ResolveMachineSpecificCultureInfo(IsCaltetixMachine));
            }

            return resStr;
        }

        public bool IsResourceHelperInitSuccess()
        {
            return IsResourceManagerInitSuccess;
        }

        public string GetCurrentUiCultureName()
        {
            return CultureInfo.CurrentUICulture.EnglishName;
        }

        #endregion Public Methods

        #region Private Methods

        private string ResolveMachineSpecificMsgId(string msgId, bool IsCaltetixMachine)
        {
            // Null or empty ids come back unchanged, so an empty id never turns into the bare
            // prefix.
            if (string.IsNullOrEmpty(msgId))
            {
                return msgId;
            }

            string resolvedMsgId = msgId;
            if (IsCaltetixMachine)
            {
                resolvedMsgId = "CALTETIX_" + resolvedMsgId;
            }

            return resolvedMsgId;
        }

        private CultureInfo ResolveMachineSpecificCultureInfo(bool IsCaltetixMachine)
        {
            if (IsCaltetixMachine)
            {
                // For CALTETIX machine, load the Japanese resources.
                return CultureInfo.CreateSpecificCulture(CultureNameJapanese);
            }

            // Non-Caltetix lookups use the UI culture current at call time, which may differ from
            // the culture built into the base name during initialization.
            return CultureInfo.CurrentUICulture;
        }


        private bool InitializeResourceHelper()
        {
            try
            {
                Assembly assm = this.GetType().Assembly;
                DebugLog.Instance.OutputDbgString("CurrentUICulture = " + CultureInfo.CurrentUICulture);
                // The base name embeds the culture name, e.g. en-US gives
                // "PenBatterySettings.Strings.en-US", so each UI culture selects a different
                // embedded resource set.
                resMan = new ResourceManager("PenBatterySettings.Strings." + CultureInfo.CurrentUICulture, assm);

                if (null == resMan)
                {
                    ErrorLog.WriteError("Resource Manager Initialization Failed for CurrentUICulture = " + CultureInfo.CurrentUICulture);
                    return IsResourceManagerInitSuccess;
                }

                // This probe lookup's result is discarded. A missing resource set throws here and
                // lands in the catch block, which leaves the flag false, so later calls return
                // empty strings instead of throwing.
                resMan.GetString("MainWindow_Title", CultureInfo.CurrentUICulture);
                IsResourceManagerInitSuccess = true;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteError("Resource Manager Initialization Failed : " + ex.Message + " " + ex.StackTrace);
                IsResourceManagerInitSuccess = false;
            }
            return IsResourceManagerInitSuccess;
        }

        private ResourceHelper()
        {
            InitializeResourceHelper();
        }

        #endregion Private Methods

        #region Static Members

        /// <summary>
        /// Created on first access and reused afterwards, so initialization runs once, on that
        /// first access.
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

        public bool IsCaltetixMachine
        {
            get
            {
                return isCaltetixMachine;
            }

            set
            { 
                isCaltetixMachine = value;
            }
        }

        #endregion Static Members

        const string CultureNameJapanese = "ja-JP";
        bool isCaltetixMachine;
        /// <summary>
        /// Set only by InitializeResourceHelper, and false until the probe lookup succeeds.
        /// </summary>
        bool IsResourceManagerInitSuccess;
        ResourceManager resMan;
        static ResourceHelper instance;
    }
}
