/*
 * Holds the shared string literals for the SDK. These include registry path and value names for
 * reading the Windows product name and build, placeholder texts, request field names, the eVar,
 * list and event name prefixes, metric category names and date and time format patterns. Most
 * entries are static readonly strings, while the format patterns are compile-time constants.
 */
namespace Evritra.MetricCollectionSDK
{
	using System.ComponentModel;
	/// <summary>
	/// Container for constant values, described by individual namespaces.
	/// </summary>
	internal static class Constants
	{
		/// <summary>
		/// The trailing backslash lets this hive prefix be joined directly in front of a relative
		/// subkey path such as OSVersionKey.
		/// </summary>
		public static readonly string HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
		public static readonly string OSVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		public static readonly string OSProductName = @"ProductName";
		public static readonly string OSCurrentBuild = @"CurrentBuild";

		public static readonly string NotApplicable = "not applicable";
	
		public static readonly string events = "events";
		public static readonly string pageName = "pageName";
		public static readonly string visitorID = "visitorID";
		public static readonly string timestamp = "timestamp";
		public static readonly string reportSuiteID = "reportSuiteID";
		public static readonly string serverUrl = "serverUrl";

		public static readonly string sc_xml_ver = "sc_xml_ver";

		public static readonly string UnknownString = "Unknown";
		public static readonly string OtherString = "Other";

		/// <summary>
		/// Each of eVar1 through eVar15 equals eVarBase followed by its number, so "eVar" plus 7
		/// gives the same text as eVar7.
		/// </summary>
		public static readonly string eVarBase = "eVar";
		public static readonly string eListBase = "list";
		public static readonly string eventBase = "event";
		public static readonly string eVar1 = "eVar1";
		public static readonly string eVar2 = "eVar2";
		public static readonly string eVar3 = "eVar3";
		public static readonly string eVar4 = "eVar4";
		public static readonly string eVar5 = "eVar5";
		public static readonly string eVar6 = "eVar6";
		public static readonly string eVar7 = "eVar7";
		public static readonly string eVar8 = "eVar8";
		public static readonly string eVar9 = "eVar9";
		public static readonly string eVar10 = "eVar10";
		public static readonly string eVar11 = "eVar11";
		public static readonly string eVar12 = "eVar12";
		public static readonly string eVar13 = "eVar13";
		public static readonly string eVar14 = "eVar14";
		public static readonly string eVar15 = "eVar15";

        internal static class MetricConstants
        {
            internal static class Categories
            {
                internal static string software = "software";
                internal static string hardware = "hardware";
                internal static string system = "system";
            }
        }

        internal static class Formatting
        {
            /// <summary>
            /// ApplicationSession joins these two patterns with a literal "T" and formats with the
            /// invariant culture, which gives a 24-hour timestamp of the form yyyy-MM-ddTHH:mm:ss.
            /// </summary>
            internal const string Date = "yyyy-MM-dd";
            internal const string Time = "HH:mm:ss";
        }
	}
}
