/*
 * Loads localized strings for the current UI culture through one lazily created instance, and can
 * swap in a machine-specific key and culture. The private constructor builds the ResourceManager
 * and records whether a test lookup succeeded; GetMachineSpecificString checks that record and
 * returns an empty string when the lookup failed. The class can also turn an icon handle into a
 * WPF image source.
 */
using System;
using System.Text;
using PenBatteryNotifier;
using System.Resources;
using System.Reflection;
using System.Globalization;

namespace PenBatteryNotifier
{
    public class ResourceHelper
    {
        private const string CultureNameJapanese = "ja-JP";

        /// <summary>
        /// Created on the first read of Instance, which is also when the resources are loaded; the
        /// UI culture in effect at that moment is the one used from then on.
        /// </summary>
        private static ResourceHelper instance;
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

        private bool isCaltetixMachine;
        private bool IsResourceManagerInitSuccess;

        private System.Resources.ResourceManager resMan;

        public bool IsCaltetixMachine
        {
            get { return isCaltetixMachine; }
            set { isCaltetixMachine = value; }
        }

        private ResourceHelper()
        {
            InitializeResourceHelper();
        }

        private bool InitializeResourceHelper()
        {
            try
            {
                Assembly SampleAssembly = GetType().Assembly;

                DebugLog.Instance.OutputDbgString("CurrentUICulture = " + CultureInfo.CurrentUICulture);

                // The culture name is part of the base name: with da-DK the manager looks for
                // PenBatteryNotifier.Strings.da-DK, the same base name the da_DK resource class
                // uses.
                resMan = new ResourceManager("PenBatteryNotifier.Strings." + CultureInfo.CurrentUICulture, SampleAssembly);
                if (resMan == null)
                {
                    ErrorLog.WriteError("Resource Manager Initialization Failed for CurrentUICulture = " + CultureInfo.CurrentUICulture);
                    return IsResourceManagerInitSuccess;
                }

                // check for valid read..
                String testStr = resMan.GetString("Message_BalloonDisplayTitle", CultureInfo.CurrentUICulture);

                // Reached only if that lookup did not throw; a missing resource set throws
                // MissingManifestResourceException, which leaves the flag false.
                IsResourceManagerInitSuccess = true;
            }
            catch (Exception exception)
            {
                ErrorLog.WriteError("Resource Manager Initialization Failed : " + exception.Message + " " + exception.StackTrace);
                IsResourceManagerInitSuccess = false;
            }

            return IsResourceManagerInitSuccess;
        }

        /// <summary>
        /// Uses the flag argument, not the property of the same name. With false, an id such as
        /// Message_BalloonDisplayTitle is read in the current UI culture; with true, the id gets a
        /// fixed prefix and the ja-JP culture is requested, from the same base name chosen at load
        /// time. A null id reaches GetString unchanged, and GetString throws ArgumentNullException
        /// for it.
        /// </summary>
        public String GetMachineSpecificString(string msgId, bool IsCaltetixMachine)
        {
            string retStr = string.Empty;

            if (resMan != null && IsResourceManagerInitSuccess)
            {
                retStr = resMan.GetString(ResolveMachineSpecificMsgId(msgId, IsCaltetixMachine), ResolveMachineSpecificCultureInfo(IsCaltetixMachine));
            }

            return retStr;
        }

        private string ResolveMachineSpecificMsgId(string msgId, bool IsCaltetixMachine)
        {
            if (String.IsNullOrEmpty(msgId))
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
                return CultureInfo.CreateSpecificCulture(CultureNameJapanese);
            }
            else
            {
                return CultureInfo.CurrentUICulture;
            }
        }

        public bool IsResourceHelperInitSuccess()
        {
            return IsResourceManagerInitSuccess;
        }

        public string GetCurrentUiCultureName()
        {
            return CultureInfo.CurrentUICulture.EnglishName;
        }

        /// <summary>
        /// Int32Rect.Empty takes the whole icon, and FromEmptyOptions keeps its size.
        /// </summary>
        public System.Windows.Media.ImageSource ToImageSource(System.Drawing.Icon icon)
        {
            System.Windows.Media.ImageSource imageSource =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            return imageSource;
        }

    }
}
