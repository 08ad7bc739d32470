/*
 * Keeps a per-application session in the registry as an ID, a creation time and a last-event time.
 * GetSessionId reuses the stored ID while neither the total-session limit nor the idle limit has
 * passed. Both limits are read in minutes from the global settings key, and each reuse stamps the
 * last-event time. When the ID is missing or either limit has passed, CreateNewSession writes a
 * fresh ID and both timestamps. ResetSession forces that path.
 */
namespace Evritra.MetricCollectionSDK.Services
{
	using System;
	using System.IO;
	using System.Globalization;

	internal sealed class ApplicationSession
	{
		private readonly string _appName;
		private readonly string _pathToSessionIDsRegKey;
		private readonly string _pathToSDKGlobalSettingsRegKey;

		public ApplicationSession(string appName)
		{
			_appName = appName;
			// These four combines build
			// SOFTWARE\Evritra\MetricCollectionSDK\MetricCollectionSDK\SessionIDs\<appName>, so
			// every application name gets its own key for the three session values.
			_pathToSessionIDsRegKey = System.IO.Path.Combine(
				RegistryConstants.RegistryPathEvritra,
				RegistryConstants.RegistryPathMain);
			_pathToSessionIDsRegKey = System.IO.Path.Combine(
				_pathToSessionIDsRegKey,
				RegistryConstants.RegistryPathMain);
			_pathToSessionIDsRegKey = System.IO.Path.Combine(
				_pathToSessionIDsRegKey,
				RegistryConstants.RegistryPathSessionIDs);
			_pathToSessionIDsRegKey = System.IO.Path.Combine(
				_pathToSessionIDsRegKey, appName);

			// The settings path resolves to
			// SOFTWARE\Evritra\MetricCollectionSDK\ReportSuites\Global\Settings, which is where
			// both session limits are read.
			_pathToSDKGlobalSettingsRegKey = System.IO.Path.Combine(
				RegistryConstants.RegistryPathEvritra,
				RegistryConstants.RegistryPathMain);
			_pathToSDKGlobalSettingsRegKey = System.IO.Path.Combine(
				_pathToSDKGlobalSettingsRegKey,
                RegistryConstants.RegistrySDKGlobalSettingsPath);
		}

		// To start a new session no matter what the current time is (i.e. user chose
		// same app from menu twice)
		public void ResetSession()
		{
			// The new ID is discarded here, and the next GetSessionId call finds it stored with
			// fresh timestamps.
			CreateNewSession();
		}

		public string GetSessionId()
		{
			string sessionId = RegistryAccess.ReadStringValueFromRegistry(
				RegistryConstants.RegistryKeySessionID,
				_pathToSessionIDsRegKey,
				false, true);
			
			// Check to see if the session is expired, if so, create a new session
			if ((sessionId != null) && !SessionTimeExpired())
			{
				// Reusing a session slides the idle window forward, because the next expiry check
				// measures from this timestamp.
				DateTime currentDT = System.DateTime.Now;
				RegistryAccess.SetStringValueInRegistry(
					RegistryConstants.RegistryKeyLastEventLogged,
					currentDT.ToString(Constants.Formatting.Date + "T" + Constants.Formatting.Time, CultureInfo.InvariantCulture),
					_pathToSessionIDsRegKey,
					false, true);
			}
			else
			{
				sessionId = CreateNewSession();
			}

			return sessionId;
		}

		private bool SessionTimeExpired()
		{
			// Starting at true means that any failure below, such as a missing or unparsable
			// value, forces a new session.
			bool result = true;
			try
			{
				DateTime currentDT = System.DateTime.Now;
				// Fetch the session timeout maximums from Registry
				string maxSessionMinutes, maxTimeBetweenMinutes;
				maxTimeBetweenMinutes = RegistryAccess.ReadStringValueFromRegistry(
					RegistryConstants.RegistryKeyMaxMinutesBetweenPosts,
					_pathToSDKGlobalSettingsRegKey,
					true, true);
				maxSessionMinutes = RegistryAccess.ReadStringValueFromRegistry(
					RegistryConstants.RegistryKeyMaxMinutesForSession,
					_pathToSDKGlobalSettingsRegKey,
					true, true);

				// Fetch the SessionCreated and LastEventLogged timestamps
				string sessionCreated = RegistryAccess.ReadStringValueFromRegistry(
					RegistryConstants.RegistryKeySessionCreated,
					_pathToSessionIDsRegKey,
					false, true);
				string lastEventLogged = RegistryAccess.ReadStringValueFromRegistry(
					RegistryConstants.RegistryKeyLastEventLogged,
					_pathToSessionIDsRegKey,
					false, true);

				// Convert values to numbers
				int maxBetween = Convert.ToInt32(maxTimeBetweenMinutes);
				int maxSession = Convert.ToInt32(maxSessionMinutes);
				// DateTime.Parse throws on a null timestamp, which is caught and leaves result at
				// true.
				DateTime when = DateTime.Parse(sessionCreated);
				DateTime sessionExpiration = when.AddMinutes(maxSession);
				when = DateTime.Parse(lastEventLogged);
				DateTime postExpiration = when.AddMinutes(maxBetween);

				// If either expiration limit is passed, restart the session
				result = ((currentDT > sessionExpiration) || (currentDT > postExpiration));
			}
			catch
			{
			}
			return result;
		}

		private string CreateNewSession()
		{
			// The "N" format gives 32 hex digits without hyphens.
			string id = Guid.NewGuid().ToString("N");
			DateTime currentDT = System.DateTime.Now;
			RegistryAccess.SetStringValueInRegistry(
				RegistryConstants.RegistryKeySessionID,
				id,
				_pathToSessionIDsRegKey,
				false, true);
			RegistryAccess.SetStringValueInRegistry(
				RegistryConstants.RegistryKeySessionCreated,
				currentDT.ToString(Constants.Formatting.Date + "T" + Constants.Formatting.Time, CultureInfo.InvariantCulture),
				_pathToSessionIDsRegKey,
				false, true);
			// Setting the last-event time equal to the creation time starts both expiry windows
			// from the same moment.
			RegistryAccess.SetStringValueInRegistry(
				RegistryConstants.RegistryKeyLastEventLogged,
				currentDT.ToString(Constants.Formatting.Date + "T" + Constants.Formatting.Time, CultureInfo.InvariantCulture),
				_pathToSessionIDsRegKey,
				false, true);
			return id;
		}
	}// ApplicationSession

}// Evritra.MetricCollectionSDK.Services
