/*
 * Decides which usage level label to show for a pen from the first row of that pen's usage CSV
 * file. PenLevelToDisplay builds the file path from the device id, and GetPenLevelToDisplay reads
 * one row through ReadFirstHistoryData. When the row's third field is the Level1 string,
 * DecideLevelToDisplay ages the date in its second field. Any other recorded level passes the
 * caller's detected level through unchanged. Unreadable files and unparseable dates fall back to
 * Level1, and one shared instance is created on first use of Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PenBatterySettings;
using System.IO;
using PenBatterySettings.Common;

namespace PenBatterySettings.Logic
{
    public class HistoryDataAnalysis
    {
        #region Public Methods

        public string PenLevelToDisplay(int pentype, uint CurrentPenDeviceId, string detectedlevel)
        {
            string leveltoDisplay = string.Empty;
            string penusagefilename = string.Empty;
            // The path is the program data directory, the separator, the decimal device id and the
            // usage log suffix, e.g. id 42 gives dir + separator + "42" + suffix.
            penusagefilename = CommonUtils.m_programDataDir + CommonUtils.m_dirPathSeparator + Convert.ToString(CurrentPenDeviceId) + CommonUtils.m_usageLogFileNameSuffix;
            leveltoDisplay = GetPenLevelToDisplay(penusagefilename, detectedlevel);
            return leveltoDisplay;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// This function returns the level which has to be displayed in PenUsage settings.
        /// First, read the first row from pen usagelog.
        /// It shud be a row with pen usage re-start date(only date, no data on time), r1 and LEVEL1.
        /// If this value is less than 60 days from present day, we are displaying penLevel1 , else if 60-120, we display Level2, else alvays display it as Level3.
        /// Its not possible to go in reverse order from Level2/Level3 to Level1 normally unless there is wrap around.
        /// </summary>
        /// <param name="penusagefilename">penusagelog.csv file for the pen</param>
        /// <param name="detectedlevel">Level as detected before doing usage data analysis.</param>
        private string GetPenLevelToDisplay(string penusagefilename, string detectedlevel)
        {
            string leveltodisplay = string.Empty;
            DateTime dt = DateTime.Now;

            List<String> items = new List<String>();

            try
            {
                if (ReadFirstHistoryData(penusagefilename, items))
                {
                    // A row with fewer than three fields leaves the result as string.Empty, not
                    // Level1.
                    if (items.Count >= 3)
                    {
                        string dtstring = items[1];
                        string recordedlevel = items[2];
                        DebugLog.Instance.OutputDbgString("GetPenLevelToDisplay: File read string values datetime = " + dtstring + " recordedlevel = " + recordedlevel);
                        if (false == recordedlevel.Equals(CommonConstants.Level1String, StringComparison.CurrentCultureIgnoreCase))
                        {
                            leveltodisplay = detectedlevel;
                            DebugLog.Instance.OutputDbgString("GetPenLevelToDisplay: recordedlevel is not equal to LEVEL1, returning detectedlevel.");
                        }
                        else
                        {
                            try
                            {
                                // Convert.ToDateTime parses with the current culture, and a parse
                                // failure lands in the inner catch and yields Level1.
                                dt = Convert.ToDateTime(dtstring);
                                DebugLog.Instance.OutputDbgString("GetPenLevelToDisplay: File read datetime = " + dt.ToString());
                                leveltodisplay = DecideLevelToDisplay(dt);
                                DebugLog.Instance.OutputDbgString("GetPenLevelToDisplay: leveltodisplay = " + leveltodisplay);
                            }
                            catch (Exception ex)
                            {
                                leveltodisplay = CommonConstants.Level1String;
                            }
                        }
                    }
                }
                else
                {
                    //
                    // usage history could not be read
                    //
                    leveltodisplay = CommonConstants.Level1String;
                }
            }
            catch (Exception ex)
            {
                leveltodisplay = CommonConstants.Level1String;
            }
            return leveltodisplay;
        }

        private string DecideLevelToDisplay(DateTime dt)
        {
            string leveltodisplay = CommonConstants.Level1String;
            try
            {
                // TimeSpan.Days counts whole days and drops the remainder, so 60 days 23 hours is
                // still Level1 and day 61 is the first Level2. A date in the future gives a
                // negative span, which also yields Level1.
                TimeSpan span = DateTime.Now - dt;

                if (span.Days <= 60)
                {
                    leveltodisplay = CommonConstants.Level1String;
                    DebugLog.Instance.OutputDbgString("DecideLevelToDisplay: Elapsed time is less than 60 days.");
                }
                else if ((span.Days > 60) && (span.Days <= 120))
                {
                    leveltodisplay = CommonConstants.Level2String;
                    DebugLog.Instance.OutputDbgString("DecideLevelToDisplay: Elapsed time is between 60 to 120 days.");

                }
                else if (span.Days > 120)
                {
                    leveltodisplay = CommonConstants.Level3String;
                    DebugLog.Instance.OutputDbgString("DecideLevelToDisplay: Elapsed time is greater than 120 days.");

                }
            }
            catch (Exception ex)
            {
            }
            return leveltodisplay;
        }

        /// <summary>
        /// Reads only the first row into the caller's list. True means the file opened and the read
        /// did not throw, not that a row was found.
        /// </summary>
        private bool ReadFirstHistoryData(string penusagefilename, List<string> items)
        {
            bool bSuccess = false;

            DebugLog.Instance.OutputDbgString("ReadFirstHistoryData: penusagefilename = " + penusagefilename);

            try
            {
                // The using block disposes the reader right after that single row, so the rest of
                // the file is never read.
                using (var reader = new CsvFileReader(penusagefilename,
                    EmptyLineBehavior.NoColumns))
                {
                    reader.ReadRow(items);
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.OutputDbgString("Could not read usage CSV file for" + penusagefilename + " pen : {1}" + ex.Message);
                ErrorLog.WriteError("Could not read usage CSV file for" + penusagefilename + " pen : {1}" + ex.Message);
            }
            return bSuccess;
        }
        #endregion Private Methods

        #region Static Members

        /// <summary>
        /// Lazily created on first access and reused afterwards.
        /// </summary>
        public static HistoryDataAnalysis Instance
        {
            get
            {
                if (null == instance)
                {
                    instance = new HistoryDataAnalysis();
                }
                return instance;
            }
        }

        static HistoryDataAnalysis instance;
        #endregion Static Members
    }
}
