/*
 * Drives the metrics SDK the way a caller does and checks what reaches the outbox. Each test
 * builds an agent through NewAgent and may write suite settings, session limits or cached machine
 * identity into the registry. It then parses the outbox lines with DeliveredEvents. Random suite
 * and application names, plus an outbox folder chosen through the environment variable, keep each
 * test's data apart. Dispose removes those keys and the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.MetricCollectionSDK;
using Evritra.TVT.CustomerFeedback.Manager;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the SDK as a caller does, against Mono's registry, and reads what reached the outbox.
    /// </summary>
    public class MetricCollectionTests : IDisposable
    {
        /// <summary>
        /// Paths are relative to HKEY_LOCAL_MACHINE. GlobalSettingsKey holds the session limits
        /// that SetSessionLimits writes, and SysInfoKey holds the cached machine identity that the
        /// short-constructor test expects to be read.
        /// </summary>
        const string SdkKey = @"SOFTWARE\Evritra\MetricCollectionSDK";
        const string SuitesKey = SdkKey + @"\ReportSuites";
        const string GlobalSettingsKey = SuitesKey + @"\Global\Settings";
        const string SysInfoKey = SdkKey + @"\SysInfo";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own outbox folder,
        /// suite key and application session key.
        /// </summary>
        readonly string outbox = Path.Combine(Path.GetTempPath(), "outbox-" + Guid.NewGuid().ToString("N"));
        readonly string suite = "suite" + Guid.NewGuid().ToString("N");
        readonly string app = "App" + Guid.NewGuid().ToString("N");

        public MetricCollectionTests()
        {
            Environment.SetEnvironmentVariable(CustomerFeedbackManager.OutboxFolderVariable, outbox);
            // Every test starts with a 30-minute limit between posts and a 60-minute session
            // limit. The session test later lowers the first limit to 0.
            SetSessionLimits("30", "60");
        }

        public void Dispose()
        {
            // The false argument makes each delete do nothing when a test never created that key.
            Registry.LocalMachine.DeleteSubKeyTree(SuitesKey + @"\" + suite, false);
            Registry.LocalMachine.DeleteSubKeyTree(GlobalSettingsKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(SysInfoKey, false);
            // Removes the per-application key under HKEY_CURRENT_USER, named by this test's random
            // application name.
            Registry.CurrentUser.DeleteSubKeyTree(SdkKey + @"\MetricCollectionSDK\SessionIDs\" + app, false);
            // With the variable cleared, OutboxFolder falls back to the per-user default folder.
            Environment.SetEnvironmentVariable(CustomerFeedbackManager.OutboxFolderVariable, null);
            if (Directory.Exists(outbox))
            {
                Directory.Delete(outbox, true);
            }
        }

        /// <summary>
        /// Its version and MTM are the values that the delivery test expects back as eVar5 and
        /// eVar8.
        /// </summary>
        EvritraMetricCollectionCSharp NewAgent()
        {
            return new EvritraMetricCollectionCSharp(app, "2.0.1", "20XX0001", "Brand", "Sub", "Family", "US", "en", suite, false);
        }

        /// <summary>
        /// Both limits are stored as string values, not DWORDs.
        /// </summary>
        void SetSessionLimits(string maxMinutesBetweenPosts, string maxMinutesForSession)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GlobalSettingsKey))
            {
                key.SetValue("Session_MaxMinutesBetweenPosts", maxMinutesBetweenPosts);
                key.SetValue("Session_MaxMinutesForSession", maxMinutesForSession);
            }
        }

        /// <summary>
        /// Each outbox line is the consumer name followed by tab-separated key=value pairs. Skip(1)
        /// drops the name, and splitting at the first '=' only keeps any '=' inside a value. A
        /// missing file means nothing was delivered, which gives an empty list. A key repeated
        /// within one line would make ToDictionary throw.
        /// </summary>
        List<Dictionary<string, string>> DeliveredEvents()
        {
            string file = Path.Combine(outbox, CustomerFeedbackManager.OutboxFileName);
            if (!File.Exists(file))
            {
                return new List<Dictionary<string, string>>();
            }
            return File.ReadAllLines(file)
                .Select(line => line.Split('\t').Skip(1).Select(field => field.Split(new[] { '=' }, 2))
                    .ToDictionary(pair => pair[0], pair => pair[1]))
                .ToList();
        }

        [Fact]
        public void LogEvent_DeliversEVarsListsAndTheFixedFields()
        {
            var eVars = new[] { new eVarElement(16, "first"), new eVarElement(17, "second") };
            // The null middle entry still takes position 2, so lists are numbered by index: list1
            // and list3 are delivered, but list2 is not.
            var eLists = new[] { new eListElement(new List<string> { "a", "b" }), null, new eListElement(new List<string> { "c" }) };

            Assert.True(NewAgent().LogEvent(7, eVars, eLists));

            Dictionary<string, string> delivered = DeliveredEvents().Single();
            Assert.Equal("event7", delivered["events"]);
            Assert.Equal("first", delivered["eVar16"]);
            Assert.Equal("second", delivered["eVar17"]);
            Assert.Equal("a,b", delivered["list1"]);
            Assert.False(delivered.ContainsKey("list2"));
            Assert.Equal("c", delivered["list3"]);
            Assert.Equal(app, delivered["eVar3"]);
            // eVar4 must be a local time in ISO form followed by a signed hours:minutes offset.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d:\d\d$", delivered["eVar4"]);
            Assert.Equal("2.0.1", delivered["eVar5"]);
            Assert.Equal("1.1.011.000", delivered["eVar7"]);
            Assert.Equal("20XX0001", delivered["eVar8"]);
            // Only the length of the session id is checked, since its value is not known in
            // advance.
            Assert.Equal(32, delivered["eVar15"].Length);
            Assert.Equal(suite, delivered["reportSuiteID"]);
            Assert.Equal("https://metrics.example/b/ss/" + suite + "/6", delivered["serverUrl"]);
            // visitorID must equal the per-user id that CustomerFeedbackManager keeps under
            // HKEY_CURRENT_USER.
            Assert.Equal(CustomerFeedbackManager.UserId, delivered["visitorID"]);
        }

        [Fact]
        public void LogEvent_SwitchedOffSuiteDeliversNothingButStillReturnsTrue()
        {
            // Two switches are tried in turn: a ReportMetrics DWORD of 0 on the suite key, then a
            // false string setting under its Settings subkey. The suite key is deleted between
            // them so that the first switch no longer applies.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SuitesKey + @"\" + suite))
            {
                key.SetValue("ReportMetrics", 0, RegistryValueKind.DWord);
            }
            Assert.True(NewAgent().LogEvent(1, new[] { new eVarElement(20, "x") }));

            Registry.LocalMachine.DeleteSubKeyTree(SuitesKey + @"\" + suite);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SuitesKey + @"\" + suite + @"\Settings"))
            {
                key.SetValue("LogToAdobe", "false");
            }
            Assert.True(NewAgent().LogEvent(1, new[] { new eVarElement(20, "x") }));

            Assert.Empty(DeliveredEvents());
        }

        [Fact]
        public void Session_IsKeptWithinTheLimitsAndRenewedByResetOrAnExpiredLimit()
        {
            var agent = NewAgent();
            var eVars = new[] { new eVarElement(20, "x") };

            // Events 1 and 2 fall within the 30-minute gap and share a session, and ResetSession
            // forces a new session for event 3. After the gap limit drops to 0, any gap is too
            // long, so event 4 gets another new session.
            agent.LogEvent(1, eVars);
            agent.LogEvent(1, eVars);
            agent.ResetSession();
            agent.LogEvent(1, eVars);
            SetSessionLimits("0", "60");
            agent.LogEvent(1, eVars);

            List<string> sessions = DeliveredEvents().Select(e => e["eVar15"]).ToList();
            Assert.Equal(sessions[0], sessions[1]);
            Assert.NotEqual(sessions[1], sessions[2]);
            Assert.NotEqual(sessions[2], sessions[3]);
        }

        [Fact]
        public void GetSettings_ReturnsTheSuiteSettingsValues()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SuitesKey + @"\" + suite + @"\Settings"))
            {
                key.SetValue("LogToAdobe", "true");
                // The DWORD 5 must come back as the string "5". A count of 2 shows that only this
                // suite's Settings values are returned.
                key.SetValue("UploadLimit", 5, RegistryValueKind.DWord);
            }

            Dictionary<string, string> settings = NewAgent().GetSettings();

            Assert.Equal(2, settings.Count);
            Assert.Equal("true", settings["LogToAdobe"]);
            Assert.Equal("5", settings["UploadLimit"]);
        }

        [Fact]
        public void ShortConstructor_TakesMachineIdentityFromTheCacheOrReportsUnknown()
        {
            // No SysInfo key exists yet, so the four-argument constructor has to report Unknown.
            var uncached = new EvritraMetricCollectionCSharp(app, "1.0", suite, false);
            Assert.Equal("Unknown", uncached.Mtm);
            Assert.Equal("Unknown", uncached.Brand);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SysInfoKey))
            {
                key.SetValue("MTM", "20XX0002");
                key.SetValue("Brand", "CachedBrand");
                key.SetValue("Subbrand", "CachedSub");
                key.SetValue("Family", "CachedFamily");
                key.SetValue("Serial", "S123");
            }
            var cached = new EvritraMetricCollectionCSharp(app, "1.0", suite, false);

            Assert.Equal("20XX0002", cached.Mtm);
            Assert.Equal("CachedBrand", cached.Brand);
            Assert.Equal("CachedSub", cached.SubBrand);
            Assert.Equal("CachedFamily", cached.Family);
        }

        [Fact]
        public void ArgumentErrors_AreRejected()
        {
            // Assert.Throws matches the exact exception type. An ArgumentNullException from the
            // second call would therefore fail, even though it derives from ArgumentException.
            Assert.Throws<ArgumentNullException>(() => NewAgent().LogEvent(1, null, null));
            Assert.Throws<ArgumentException>(() =>
                new EvritraMetricCollectionCSharp(app, "1.0", null, null, null, null, "US", "en", "", false));
        }
    }
}
