// STAND-IN: replaces the maker's customer-feedback component (Evritra.TVT.CustomerFeedback.Manager),
// which is not served and cannot be had. It carries only the members the SDK calls. The real
// component posts each event to the collection server named in eventData["serverUrl"]; that server
// cannot be reached, so this replacement keeps every event in a local outbox file instead.
namespace Evritra.TVT.CustomerFeedback.Manager
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using Microsoft.Win32;

	public static class CustomerFeedbackManager
	{
		/// <summary>
		/// Relative to HKEY_LOCAL_MACHINE; the same key the SDK reads its report suite switches from.
		/// </summary>
		public static readonly string ReportSuitesRegistrySubKey = @"SOFTWARE\Evritra\MetricCollectionSDK\ReportSuites";
		public static readonly string ReportMetricsSettingsKeyName = "Settings";

		/// <summary>
		/// Environment variable naming the outbox folder; without it a per-user folder is used.
		/// </summary>
		public static readonly string OutboxFolderVariable = "EVRITRA_METRICS_OUTBOX";
		public static readonly string OutboxFileName = "outbox.log";

		private static readonly string UserIdRegistryKey = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\CustomerFeedback";
		private static readonly string UserIdValueName = "UserId";
		private static readonly object LockingVar = new object();

		/// <summary>
		/// One id per user: created on first use and kept in the current user's registry.
		/// </summary>
		public static string UserId
		{
			get
			{
				lock (LockingVar)
				{
					string id = Registry.GetValue(UserIdRegistryKey, UserIdValueName, null) as string;
					if (string.IsNullOrEmpty(id))
					{
						id = Guid.NewGuid().ToString("N");
						Registry.SetValue(UserIdRegistryKey, UserIdValueName, id, RegistryValueKind.String);
					}
					return id;
				}
			}
		}

		public static string OutboxFolder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable(OutboxFolderVariable);
				if (string.IsNullOrEmpty(folder))
				{
					folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
						Path.Combine("Evritra", "MetricsOutbox"));
				}
				return folder;
			}
		}

		/// <summary>
		/// Appends one line per event: the consumer name, then every key=value, tab separated.
		/// </summary>
		public static void LogEvent(string consumerAssembly, Dictionary<string, string> eventData)
		{
			StringBuilder line = new StringBuilder(consumerAssembly);
			foreach (KeyValuePair<string, string> item in eventData)
			{
				line.Append('\t').Append(item.Key).Append('=').Append(item.Value);
			}
			Append(OutboxFileName, line.ToString());
		}

		internal static void Append(string fileName, string text)
		{
			lock (LockingVar)
			{
				Directory.CreateDirectory(OutboxFolder);
				File.AppendAllText(Path.Combine(OutboxFolder, fileName), text + Environment.NewLine);
			}
		}
	}

	public static class Log
	{
		public static readonly string ErrorLogFileName = "errors.log";

		public static void writeException(string message, string source, Exception exception)
		{
			CustomerFeedbackManager.Append(ErrorLogFileName, DateTime.Now.ToString("s") + "\t" + message + "\t" + source + "\t" + exception);
		}
	}
}
