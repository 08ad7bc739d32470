/*
 * Lists the registry subkey names and value names used under SOFTWARE\Evritra. These include the
 * session keys and limits, update and version values, and the SysInfo values where SystemInfo
 * caches machine identity.
 */
namespace Evritra.MetricCollectionSDK.Services
{
	internal static class RegistryConstants
	{
		internal const string RegistryPathEvritra = @"SOFTWARE\Evritra";
		internal const string RegistryPathMain = "MetricCollectionSDK";
		internal const string RegistryPathSysInfo = "SysInfo";
		internal const string RegistryPathSessionIDs = "SessionIDs";
		/// <summary>
		/// The embedded backslashes make this one constant a three-level nested path when it is
		/// combined.
		/// </summary>
		internal const string RegistrySDKGlobalSettingsPath = @"ReportSuites\Global\Settings";

		/// <summary>
		/// These three values live under each application's SessionIDs subkey and are written
		/// together by ApplicationSession.CreateNewSession.
		/// </summary>
		internal const string RegistryKeySessionID = "SessionID";
		internal const string RegistryKeySessionCreated = "SessionCreated";
		internal const string RegistryKeyLastEventLogged = "LastEventLogged";
		internal const string RegistryKeyMaxMinutesForSession = "Session_MaxMinutesForSession";
		internal const string RegistryKeyMaxMinutesBetweenPosts = "Session_MaxMinutesBetweenPosts";
		internal const string RegistryKeyUpdateUrlBase = "UpdateBaseURL";
		internal const string RegistryKeyLastUpdate = "LastUpdate";
		internal const string RegistryKeySettingsVersion = "SettingsVersion";
		internal const string RegistryKeyApplicationVersion = "ApplicationVersion";

		/// <summary>
		/// SystemInfo reads and writes these five labels as one array in this order, under the
		/// SysInfo subkey.
		/// </summary>
		internal const string RegistryKeyModel = "MTM";
		internal const string RegistryKeySerial = "Serial";
		internal const string RegistryKeyBrand = "Brand";
		internal const string RegistryKeySubBrand = "Subbrand";
		internal const string RegistryKeyFamily = "Family";
	}

}
