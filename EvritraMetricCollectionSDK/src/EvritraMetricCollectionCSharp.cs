using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Evritra.TVT.CustomerFeedback.Manager;
using Evritra.MetricCollectionSDK.Services;

[assembly: InternalsVisibleTo("AdobeMetricCollection")]


namespace Evritra.MetricCollectionSDK
{
	internal static class ErrorMessages
	{
		public static string MissingArgument = "Metric logging method has a null or empty agrument";
		
		public static string AppNameNotGiven = "The name of the application which is having metric collection logged, must contain a valid value";
		public static string RequiredFieldIsEmpty = "One or more required fields are null or empty. These fields are requred: appName, appVersion, usersCountry, usersLocale, reportSuite. This is what Evritra uses to track user metics";
	}
	
	
	public class EvritraMetricCollectionCSharp:IMetricCollectionAgent
	{
		private ApplicationSession _applicationSession;
		private string _mtm;
		private string _brand;
		private string _subbrand;
		private string _family;
		private static readonly string MetricPostWebServer = "https://metrics.example";
		private static readonly string MetricPostOuterContent = "/b/ss/";
		private static readonly string CONSUMER_ASSEMBLY = "Evritra.TVT.CustomerFeedback.InnovApps";

		private static readonly string GuidRegistryLocation = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\MetricCollectionSDK\UserAppIDs";
		
		// The report suite settings from the registry
		private static readonly string ReportMetricsValueName = "ReportMetrics";
		private static readonly string LogToAdobeValueName = "LogToAdobe";
		private static readonly string ReportSuitesRegKeyName = "ReportSuites";
		private static readonly string MetricCollectionSDKRegistrySubKey = @"SOFTWARE\Evritra\MetricCollectionSDK";
		private static readonly string ReportSuitesRegistrySubKey = MetricCollectionSDKRegistrySubKey + @"\" + ReportSuitesRegKeyName;
        private static readonly string ReportSuitesRegistryLocation = @"HKEY_LOCAL_MACHINE\" + ReportSuitesRegistrySubKey;

		/// <summary>
		/// Caches whether or not data will be logged through adobe for this SDK instance - this value is cached even though it can change
		/// if the registry is updated because the registry is read frequently by the host apps, and the performance overhead is significant
		/// Caching it prevents it from being read more than once, but still allows the host app per-instance control.
		/// The declaration here is a shorthand of Nullable<bool> _doWeLogToAdobe = null;
		/// </summary>
		bool? doWeLogToAdobe = null;

		private static object LockingVar = new object();
		
		/// set to the current value of this machine's local time zone offset from UTC.
		/// This value is fixed at SDK init time, so it cannot be programatically changed
		/// This prevents logging from thead 1 with one tz value, and then switching to tz 2 on thread 2 without
		/// logging sessions being reset
		private string _currentTimeZoneOffset = "00:00:00";
		
		/// <summary>
		/// Shallow copy: the session object is shared with the old instance, so ResetSession on one
		/// resets both. The cached LogToAdobe switch is not copied and is read again.
		/// </summary>
		public EvritraMetricCollectionCSharp(EvritraMetricCollectionCSharp oldObject)
		{
			this.AppName = oldObject.AppName;
			this.AppVersion = oldObject.AppVersion;
			this.Mtm = oldObject.Mtm;
			this.Brand = oldObject.Brand;
			this.SubBrand = oldObject.SubBrand;
			this.Family = oldObject.Family;
			this.Country = oldObject.Country;
			this.Locale = oldObject.Locale;
			this.ReportSuite = oldObject.ReportSuite;
			this.Debug = oldObject.Debug;
			this._currentTimeZoneOffset = oldObject._currentTimeZoneOffset;
			this._applicationSession = oldObject._applicationSession;
		}

		public EvritraMetricCollectionCSharp(string appName, string appVersion, string systemMtm, string systemBrand, string systemSubBrand, string systemFamily, string country, string locale,
			string reportSuite, bool debug)
		{
			// Mtm, brand, subbrand and family are optional because their setters turn null or
			// empty into Constants.UnknownString.
			if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(appVersion) || string.IsNullOrEmpty(country) || string.IsNullOrEmpty(locale) ||
			    string.IsNullOrEmpty(reportSuite))
			{
				throw new ArgumentException(ErrorMessages.RequiredFieldIsEmpty);
			}
			else
			{
				this.AppName = appName;
				this.AppVersion = appVersion;
				this.Mtm = systemMtm;
				this.Brand = systemBrand;
				this.SubBrand = systemSubBrand;
				this.Family = systemFamily;
				this.Country = country;
				this.Locale = locale;
				this.ReportSuite = reportSuite;
				this.Debug = debug;
				this._currentTimeZoneOffset = GetCurrentTimeZoneOffset();
				this._applicationSession = new ApplicationSession(appName);
			}
		}

		/// <summary>
		/// This constructor skips the required-field check, so a null appName or reportSuite is not
		/// caught here.
		/// </summary>
		public EvritraMetricCollectionCSharp(string appName, string appVersion, string reportSuite, bool debug)
		{
			this.AppName = appName;
			this.AppVersion = appVersion;
			this.ReportSuite = reportSuite;
			this.Debug = debug;

			SystemInfo sysInfo = new SystemInfo(true);
			
			this._currentTimeZoneOffset = GetCurrentTimeZoneOffset();
			this._applicationSession = new ApplicationSession(appName);
			
			this.Mtm = sysInfo.modelNumber;
			this.Brand = sysInfo.brand;
			this.SubBrand = sysInfo.subbrand;
			this.Family = sysInfo.family;
			this.Country = sysInfo.country;
			this.Locale = sysInfo.locale;
		}
		
		/// <summary>
		/// Resets the logging session for the currently running process
		/// Call this when entering a new "session" of use, for example, when your
		/// app is backgrounded for a longer time frame (user has gone home), or when your app
		/// has been terminated and restarted
		/// </summary>
		public void ResetSession()
		{
			_applicationSession.ResetSession();
		}

		public Dictionary<string, string> GetSettings()
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();
			if (!string.IsNullOrEmpty(this.ReportSuite))
			{
				// Reads HKEY_LOCAL_MACHINE only; values of any registry kind are returned as
				// ToString text.
				string key = CustomerFeedbackManager.ReportSuitesRegistrySubKey + @"\" + this.ReportSuite + @"\" + CustomerFeedbackManager.ReportMetricsSettingsKeyName;
				RegistryKey baseRegKey = Microsoft.Win32.Registry.LocalMachine;
				RegistryKey regKey = baseRegKey.OpenSubKey(key);
				if (regKey != null)
				{
					string[] names = regKey.GetValueNames();
					if (names != null)
					{
						foreach (String name in names)
						{
							if (!string.IsNullOrEmpty(name))
							{
								object registryValue = regKey.GetValue(name);
								if (registryValue != null)
								{
									settings[name] = registryValue.ToString();
								}
							}
						}
					}

					regKey.Close();
				}
			}
			return settings;
		}
		
		/// <summary>
		/// Log eVars and eLists for the specified event. Number of eVars needed depends on the needs of the adobe report suite. Number of eLists needed depends on the needs of the adobe report suite - each array position corresponds to an eList defined for the event. Any element in the eList array may be null. The first element of the eList array is eList1, second is eList2, and so on.
		/// </summary>
		/// <param name="eventId">Your event number. This is not the actual event number logged to Adobe, but an ordinal number that Evritra uses to control which events are routed where.</param>
		/// <param name="eVars">An array of eVarElement values that are added to the eVar values for this logging event</param>
		/// <param name="eLists">An array of eListElement values that are added to eList values for this logging event</param>
		public bool LogEvent(int eventId, eVarElement[] eVars, eListElement[] eLists)
		{
			bool retVal = false;

			// At least one of eVars or eLists must be given; when both are null the method throws
			// instead of returning false.
			if (eVars != null || eLists != null)
			{
				Dictionary<string, string> eventData = new Dictionary<string, string>();
				eventData[Constants.events] = Constants.eventBase + eventId.ToString();

				if (eVars != null)
				{
					for (int x = 0; x < eVars.Length; x++)
					{
						// A later eVar with the same Number overwrites an earlier one, and the
						// fixed fields set in LogEventToAdobe overwrite any caller eVar with the
						// same key.
						string varName = Constants.eVarBase + eVars[x].Number.ToString();
						eventData[varName] = eVars[x].Value;
					}
				}

				if (eLists != null)
				{
					for (int x = 0; x < eLists.Length; x++)
					{
						if (eLists[x] != null)
						{
							// The array index decides the eList number: index 0 becomes eList1,
							// and null entries leave gaps.
							string varName = Constants.eListBase + (x + 1).ToString();
							eventData[varName] = String.Join(",", eLists[x].Values.ToArray());
						}
					}
				}

				// True also when collection is switched off; false only when logging threw.
				retVal = this.SafeLogEvent(eventData);
			}
			else
			{
				throw new ArgumentNullException("eVars");
			}

			return retVal;
		}

		/// <summary>
		/// Log eVars and eLists for the specified event. Number of eVars needed depends on the needs of the adobe report suite
		/// </summary>
		/// <param name="eventId">Your event number. This is not the actual event number logged to Adobe, but an ordinal number that Evritra uses to control which events are routed where.</param>
		/// <param name="eVars">An array of eVarElement values that are added to the eVar values for this logging event</param>
		public bool LogEvent(int eventId, eVarElement[] eVars)
		{
			return LogEvent(eventId, eVars, null);
		}

		public string AppName
		{
			get;
			private set;
		}
		
		public bool Debug
		{
			get;
			private set;
		}
		
		public string AppVersion
		{
			get;
			private set;
		}
		
		public string ReportSuite
		{
			get;
			private set;
		}
		
		public string Mtm
		{
			get
			{
				return _mtm;
			}
			
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_mtm = Constants.UnknownString;
				}
				else
				{
					_mtm = value;
				}
			}
		}

		public string Brand
		{
			get
			{
				return _brand;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_brand = Constants.UnknownString;
				}
				else
				{
					_brand = value;
				}
			}
		}

		public string SubBrand
		{
			get
			{
				return _subbrand;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_subbrand = Constants.UnknownString;
				}
				else
				{
					_subbrand = value;
				}
			}
		}

		public string Family
		{
			get
			{
				return _family;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_family = Constants.UnknownString;
				}
				else
				{
					_family = value;
				}
			}
		}

		public string Country
		{
			get;
			private set;
		}
		
		
		public string Locale
		{
			get;
			private set;
		}

		public bool DataCollectionEnabledByEvritra()
		{
			bool retVal = true;

			int? val = null;

			// Collection stays on unless ReportMetrics is a DWORD equal to 0; a missing key or
			// value of another kind leaves it on.
			object keyValue = Microsoft.Win32.Registry.GetValue(ReportSuitesRegistryLocation + @"\" + this.ReportSuite, ReportMetricsValueName, true);
			if (null != keyValue)
			{
				val = keyValue as int?;

				if (val.HasValue == true && val.Value == 0)
				{
					retVal = false;
				}
			}

			return retVal;
		}

		private bool SafeLogEvent(Dictionary<string, string> eventData)
		{
			bool retVal = false;
			try
			{
				// The switches are checked on every event, but LogToAdobe is read only once for
				// each instance.
				if (DataCollectionEnabledByEvritra() && LoggingToAdobe())
				{
					LogEventToAdobe(eventData);
				}
				retVal = true;
			}
			catch (Exception e)
			{
				// This line throws when TargetSite is null, which escapes the catch and reaches
				// the caller.
				Log.writeException("Exception occurred in " + e.Source, e.TargetSite.ToString(), e);
				// we just catch any exceptions so logging failure does not cause problems with running apps
			}

			return retVal;
		}
		
		private bool LoggingToAdobe()
		{
			if (!doWeLogToAdobe.HasValue)
			{
				// initially set true so if we cannot read the registry, adobe logging still functions
				doWeLogToAdobe = true;

				string logValue = null;

				string adobeLoggingRegKey = ReportSuitesRegistryLocation + @"\" + this.ReportSuite + @"\Settings";
				// The default "true" covers a missing value; a non-string value leaves the cached
				// true.
				object adobeLoggingValue = Microsoft.Win32.Registry.GetValue(adobeLoggingRegKey, LogToAdobeValueName, "true");
				if (null != adobeLoggingValue)
				{
					logValue = adobeLoggingValue as string;
					if (null != logValue)
					{
						doWeLogToAdobe = logValue.Equals("true", StringComparison.InvariantCultureIgnoreCase);
					}
				}
			}

			return doWeLogToAdobe.Value;
		}

		private string GetCurrentTimeZoneOffset()
		{
			System.TimeZone tz = System.TimeZone.CurrentTimeZone;
			// Taken once at construction, so a time zone or daylight saving change later does not
			// show in eVar4.
			System.TimeSpan offset = tz.GetUtcOffset(System.DateTime.Now);
			return (offset < System.TimeSpan.Zero ? "-" : "+") + offset.ToString("hh\\:mm");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LogEventToAdobe(Dictionary<string, string> eventData)
		{
			// update eventData with the static values that pertain to all Evritra tables
			string dt = GetDateTimeNow();
			
			eventData[Constants.visitorID] =  CustomerFeedbackManager.UserId;
			eventData[Constants.eVar1] =  CustomerFeedbackManager.UserId;
			eventData[Constants.eVar2] =  (Debug) ? "Y" : "N";
			eventData[Constants.eVar3] =  AppName;
			eventData[Constants.eVar4] =  dt;
			eventData[Constants.eVar5] =  AppVersion;
			eventData[Constants.eVar7] =  VersionInfo.Sdk;
			eventData[Constants.eVar8] =  this.Mtm;
			eventData[Constants.eVar9] =  this.Brand;
			eventData[Constants.eVar10] = this.SubBrand;
			eventData[Constants.eVar11] = this.Family;
			eventData[Constants.eVar12] = this.GetOS();
			eventData[Constants.eVar13] = this.Country;
			eventData[Constants.eVar14] = this.Locale;
			eventData[Constants.eVar15] = _applicationSession.GetSessionId();
			eventData[Constants.pageName] = AppName;
			eventData[Constants.timestamp] = System.DateTime.UtcNow.ToString("MM/dd/yyyy hh:mm:ss tt");
			eventData[Constants.reportSuiteID] = ReportSuite;
			// Posts to the report suite path with "/6" after it, for example "/b/ss/suite/6" for
			// ReportSuite "suite".
			eventData[Constants.serverUrl] = MetricPostWebServer + MetricPostOuterContent + ReportSuite + "/6";
			
			CustomerFeedbackManager.LogEvent(CONSUMER_ASSEMBLY, eventData);
		}
		
		/// <summary>
		/// Returns the current date and time - note that it uses ISO 8601 formatting
		/// Rather than updating one field for date and one for time, this is nicer presentation on reports
		/// http://xkcd.com/1179/
		/// </summary>
		/// <returns>
		/// The date time now.
		/// </returns>
		private string GetDateTimeNow()
		{
			DateTime d = DateTime.Now;
			string tm = d.ToString("HH:mm:ss");
			string dt = d.ToString("yyyy-MM-dd");
			// The offset carries its sign, for example "2024-01-05T14:30:00" plus "-05:00".
			return dt + "T" + tm + this._currentTimeZoneOffset;
		}
		
		/// <summary>
		/// Returns a GUID holding the id for this app - if the key already exists at
		/// HKEY_CURRENT_USER\SOFTWARE\Evritra\MetricCollectionSDK\UserAppIDs, then the existing value is returned.
		/// if the key does not exist, a new GUID is generated, saved to the registry, and returned.
		/// </summary>
		/// <param name="appName">App name.</param>
		private string AppUserID(string appName)
		{
			if (string.IsNullOrEmpty(appName))
			{
				throw new ArgumentException(ErrorMessages.AppNameNotGiven);
			}
			else
			{
				// The lock keeps two threads in this process from creating different IDs for one
				// app; other processes are not covered.
				lock (LockingVar)
				{
					// Throws InvalidCastException when the value exists but is not a string.
					string strAppUserId = (string)Microsoft.Win32.Registry.GetValue(GuidRegistryLocation, appName, null);
					if (null == strAppUserId)
					{
						// create new id and save it
						strAppUserId = System.Guid.NewGuid().ToString("N");
						Microsoft.Win32.Registry.SetValue(GuidRegistryLocation, appName, strAppUserId, Microsoft.Win32.RegistryValueKind.String);
					}
					return strAppUserId;
				}
			}
		}

		private string GetOS()
		{
			string strVersion = Constants.OtherString;
			
			string os = Microsoft.Win32.Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.OSProductName, Constants.OtherString) as string;
			if (null != os)
			{
				strVersion = os;
			}
			return strVersion;
		}
	}
}
