/*
 * Runs the PenBatterySettings logic without its window. It covers sample counting and level
 * ranking, ageing a level from a pen's usage log, the notification switch, localized strings,
 * registry-based machine checks, and a CSV write-then-read round trip. The constructor points the
 * static CommonUtils.m_programDataDir at a fresh temp folder. Dispose restores the old path and
 * deletes that folder along with the registry keys the tests write. Samples added to
 * StylusEventData.Instance are not cleared by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using PenBatterySettings;
using PenBatterySettings.Common;
using PenBatterySettings.Logic;
using PenBatterySettings.Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The non-WPF classes of PenBatterySettings that its window joins, run under Mono.
    /// </summary>
    public class PenBatterySettingsTests : IDisposable
    {
        const string NotifierKey = @"SOFTWARE\Evritra\LowBatteryNotifier";
        const string BiosKey = @"HARDWARE\DESCRIPTION\SYSTEM\BIOS";
        const string HidClassKey = @"SYSTEM\ControlSet001\Control\Class\{745a17a0-74d3-11d0-b6fe-00a0c90f57da}";

        /// <summary>
        /// Captured by the field initializer before the constructor replaces the static path, so
        /// Dispose can put it back.
        /// </summary>
        readonly string programDataDir = CommonUtils.m_programDataDir;
        readonly string tempDir = Path.Combine(Path.GetTempPath(), "pbs-" + Guid.NewGuid().ToString("N"));

        public PenBatterySettingsTests()
        {
            Directory.CreateDirectory(tempDir);
            CommonUtils.m_programDataDir = Path.Combine(tempDir, "data");
        }

        public void Dispose()
        {
            CommonUtils.m_programDataDir = programDataDir;
            Directory.Delete(tempDir, true);
            Registry.CurrentUser.DeleteSubKeyTree(NotifierKey + @"\" + CommonConstants.RegSubKeyMCUAAAA, false);
            Registry.CurrentUser.DeleteSubKeyTree(NotifierKey + @"\" + CommonConstants.RegSubKeySuperCap, false);
            Registry.LocalMachine.DeleteSubKeyTree(BiosKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(HidClassKey, false);
        }

        /// <summary>
        /// Adds count readings of level to the pen's tracker, creating the pen's accumulator with
        /// device type 1 on first use. Repeated calls add up, so 249 then 1 gives 250 for LEVEL4.
        /// </summary>
        static void AddSamples(uint penId, string level, int count)
        {
            if (!StylusEventData.Instance.penLogsAllLevel.Contains(penId))
            {
                StylusEventData.Instance.penLogsAllLevel.Add(new LogAccumulator { PenDeviceId = penId, ActivePenDeviceType = 1 });
            }
            var tracker = StylusEventData.Instance.penLogsAllLevel[penId].dictBatteryLevelTracker;
            tracker[level] = (tracker.ContainsKey(level) ? tracker[level] : 0) + count;
        }

        [Fact]
        public void Measuring_WaitsFor500SamplesPerPenThenNamesTheMostReportedLevels()
        {
            var analysis = new StylusDataAnalysis();
            AddSamples(101, "LEVEL2", 250);
            AddSamples(101, "LEVEL4", 249);
            AddSamples(102, "LEVEL5", 10);

            // Pen 101 has 499 samples (250 + 249), one short of 500, and the next LEVEL4 reading
            // reaches it. Pen 102's 10 samples are counted separately.
            Assert.False(analysis.IsSampleThresholdAchieved(101, 500));
            AddSamples(101, "LEVEL4", 1);
            Assert.True(analysis.IsSampleThresholdAchieved(101, 500));

            // A tie makes both levels the most reported; the window checks LEVEL1 upwards.
            Assert.False(analysis.IsLevel1ReportedMax(101));
            Assert.True(analysis.IsLevel2ReportedMax(101));
            Assert.False(analysis.IsLevel3ReportedMax(101));
            Assert.True(analysis.IsLevel4ReportedMax(101));
            Assert.False(analysis.IsLevel5ReportedMax(101));
            // Device type 1, set by AddSamples, must map to the MCU-AAAA name.
            Assert.Equal("MCU-AAAA", analysis.GetPenTypeString(analysis.GetPenDeviceTypeFromId(101)));

            // After clearing, pen 101 fails even a threshold of 1, while pen 102's logs stay
            // intact. An id that was never added gives DEVICE_TYPE_INVALID.
            analysis.ClearAllLevelBatteryLogsDictionary(101);
            Assert.False(analysis.IsSampleThresholdAchieved(101, 1));
            Assert.True(analysis.IsLevel5ReportedMax(102));
            Assert.Equal((int)ActivePenDeviceTypes.DEVICE_TYPE_INVALID, analysis.GetPenDeviceTypeFromId(999));
        }

        /// <summary>
        /// Appends two rows to the pen's usage log through separate writers. The first row is dated
        /// daysBack days ago with the given level, and the second is dated now at LEVEL5. The file
        /// name is the pen id plus the usage-log suffix, inside the temp data folder.
        /// </summary>
        string WriteUsageLog(uint penId, string level, int daysBack)
        {
            string file = CommonUtils.m_programDataDir + CommonUtils.m_dirPathSeparator + penId + CommonUtils.m_usageLogFileNameSuffix;
            using (var writer = new CsvFileWriter(file))
            {
                writer.WriteRow(new List<string> { penId.ToString(), DateTime.Now.AddDays(-daysBack).ToString(), level, "255" });
            }
            using (var writer = new CsvFileWriter(file))
            {
                writer.WriteRow(new List<string> { penId.ToString(), DateTime.Now.ToString(), "LEVEL5", "16" });
            }
            return file;
        }

        [Fact]
        public void History_AgesALevel1PenByTheFirstRowOfItsUsageLog()
        {
            // The asserts expect a LEVEL1 reading to stay LEVEL1 when the first row is 30 days
            // old, become LEVEL2 at 90 days and LEVEL3 at 150 days. It stays LEVEL1 when the first
            // row is at LEVEL4, or when the pen has no log at all (205).
            WriteUsageLog(201, "LEVEL1", 30);
            WriteUsageLog(202, "LEVEL1", 90);
            WriteUsageLog(203, "LEVEL1", 150);
            WriteUsageLog(204, "LEVEL4", 150);

            Assert.Equal("LEVEL1", HistoryDataAnalysis.Instance.PenLevelToDisplay(1, 201, "LEVEL1"));
            Assert.Equal("LEVEL2", HistoryDataAnalysis.Instance.PenLevelToDisplay(1, 202, "LEVEL1"));
            Assert.Equal("LEVEL3", HistoryDataAnalysis.Instance.PenLevelToDisplay(1, 203, "LEVEL1"));
            Assert.Equal("LEVEL1", HistoryDataAnalysis.Instance.PenLevelToDisplay(1, 204, "LEVEL1"));
            Assert.Equal("LEVEL1", HistoryDataAnalysis.Instance.PenLevelToDisplay(1, 205, "LEVEL1"));
        }

        [Fact]
        public void Notifications_SwitchedOffAndOnReadBackForBothPenTypes()
        {
            var utils = new CommonUtils();
            int mcu = (int)RegistryHelper.PenType.ASIC_AAAA_Pen;
            int superCap = (int)RegistryHelper.PenType.Super_Cap_Pen;

            // A single call is expected to switch both pen types off, and the second call to
            // switch both back on.
            utils.SetLowBatteryNotificationRegistry(false);
            Assert.False(utils.IsAllLevelMsgDisplayAllowed(mcu));
            Assert.False(utils.IsAllLevelMsgDisplayAllowed(superCap));

            utils.SetLowBatteryNotificationRegistry(true);
            Assert.True(utils.IsAllLevelMsgDisplayAllowed(mcu));
            Assert.True(utils.IsAllLevelMsgDisplayAllowed(superCap));
        }

        [Fact]
        public void Strings_ComeFromTheEnUsTableAndItsCaltetixVariant()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            // The UI culture is forced to en-US so that the English strings match, and the finally
            // block restores it for later tests. The flag selects the plain string (false) or the
            // machine-specific variant (true).
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            try
            {
                Assert.True(ResourceHelper.Instance.IsResourceHelperInitSuccess());
                Assert.Equal("Battery is very low!", ResourceHelper.Instance.GetMachineSpecificString("BatteryHealthMessage_SCAP_LEVEL5", false));
                Assert.Equal("CALTETIX Active Stylus Pen Battery - Measure and Settings", ResourceHelper.Instance.GetMachineSpecificString("MainWindow_Title", true));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void MachineChecks_ReadTheManufacturerAndTheWintabDriverVersion()
        {
            var validator = new SystemInformationValidator();
            // With neither the BIOS key nor the HID class key present, both checks are false.
            Assert.False(validator.IsCALTETIXManufacturedMachine);
            Assert.False(validator.IsOldWintabInstalled);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BiosKey))
            {
                key.SetValue("SystemManufacturer", "CALTETIX Corporation");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(HidClassKey + @"\0000"))
            {
                key.SetValue("DriverDesc", "Wacom Device");
                key.SetValue("DriverVersion", "3.4.0.3");
            }
            // The same validator now returns true, so both properties read the registry again
            // rather than keeping values from construction.
            Assert.True(validator.IsCALTETIXManufacturedMachine);
            Assert.True(validator.IsOldWintabInstalled);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(HidClassKey + @"\0000"))
            {
                key.SetValue("DriverVersion", "3.4.1.0");
            }
            Assert.False(validator.IsOldWintabInstalled);
        }

        [Fact]
        public void Csv_FieldsWithDelimiterQuoteAndLineBreakSurviveWriteThenRead()
        {
            string file = Path.Combine(tempDir, "round.csv");
            // Holds one field of each kind that needs quoting: one with a comma, one with quotes
            // and one with a CRLF break. The plain field is written bare.
            var first = new List<string> { "a,b", "say \"hi\"", "line1\r\nline2", "plain" };
            using (var writer = new CsvFileWriter(file))
            {
                writer.WriteRow(first);
            }
            using (var writer = new CsvFileWriter(file))
            {
                writer.WriteRow(new List<string> { "second" });
            }

            var row = new List<string>();
            // NoColumns only affects blank lines. The trailing line break after "second" is
            // consumed, so the third ReadRow reaches end of file and returns false.
            using (var reader = new CsvFileReader(file, EmptyLineBehavior.NoColumns))
            {
                Assert.True(reader.ReadRow(row));
                Assert.Equal(first, row);
                Assert.True(reader.ReadRow(row));
                Assert.Equal(new List<string> { "second" }, row);
                Assert.False(reader.ReadRow(row));
            }
        }
    }
}
