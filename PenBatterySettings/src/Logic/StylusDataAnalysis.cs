/*
 * Answers questions about battery-level samples kept per pen in
 * StylusEventData.Instance.penLogsAllLevel, a shared table keyed by pen device id whose
 * LogAccumulator entries count samples per level string in dictBatteryLevelTracker. Callers can
 * check whether enough samples exist, whether a given level from 1 to 5 holds the largest count,
 * read a pen's device type, and clear a pen's counts. Each query returns false or
 * DEVICE_TYPE_INVALID when the table is null or has no entry for the id.
 */
using PenBatterySettings.Common;
using PenBatterySettings.Model;
using System;
using System.Linq;

namespace PenBatterySettings.Logic
{
    public class StylusDataAnalysis
    {
        /// <summary>
        /// Sums the counts for all levels and compares the total with &gt;=. With counts {L5: 6,
        /// L4: 3}, the total is 9, so a threshold of 9 gives true and a threshold of 10 gives
        /// false.
        /// </summary>
        public bool IsSampleThresholdAchieved(uint CurrentPenDeviceId, int SamplesThreshold)
        {
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return false;
            }

            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];
                var totalSamples = penLog.dictBatteryLevelTracker.Values.Sum();

                if (totalSamples >= SamplesThreshold)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// True when the level-5 count equals the largest count. Ties count as true, so {L5: 4, L4:
        /// 4} makes both this check and IsLevel4ReportedMax true. If level 5 has no key, the result
        /// is false.
        /// </summary>
        public bool IsLevel5ReportedMax(uint CurrentPenDeviceId)
        {
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return false;
            }

            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];

                if (!penLog.dictBatteryLevelTracker.ContainsKey(this.GetBatteryLevelString(5)))
                {
                    return false;
                }

                // Max() cannot throw on an empty collection here, because the key check above
                // guarantees that at least one entry exists.
                int maxSamples = penLog.dictBatteryLevelTracker.Values.Max();
                var level5 = penLog.dictBatteryLevelTracker[this.GetBatteryLevelString(5)];

                if (maxSamples == level5)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Same check as IsLevel5ReportedMax, made against the level-4 key.
        /// </summary>
        public bool IsLevel4ReportedMax(uint CurrentPenDeviceId)
        {
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return false;
            }

            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];

                if (!penLog.dictBatteryLevelTracker.ContainsKey(this.GetBatteryLevelString(4)))
                {
                    return false;
                }

                int maxSamples = penLog.dictBatteryLevelTracker.Values.Max();
                var level4 = penLog.dictBatteryLevelTracker[this.GetBatteryLevelString(4)];

                if (maxSamples == level4)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Same check as IsLevel5ReportedMax, made against the level-3 key.
        /// </summary>
        public bool IsLevel3ReportedMax(uint CurrentPenDeviceId)
        {
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return false;
            }

            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];

                if (!penLog.dictBatteryLevelTracker.ContainsKey(this.GetBatteryLevelString(3)))
                {
                    return false;
                }

                int maxSamples = penLog.dictBatteryLevelTracker.Values.Max();
                var level3 = penLog.dictBatteryLevelTracker[this.GetBatteryLevelString(3)];

                if (maxSamples == level3)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Same check as IsLevel5ReportedMax, made against the level-2 key.
        /// </summary>
        public bool IsLevel2ReportedMax(uint CurrentPenDeviceId)
        {
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return false;
            }

            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];

                if (!penLog.dictBatteryLevelTracker.ContainsKey(this.GetBatteryLevelString(2)))
                {
                    return false;
                }

                int maxSamples = penLog.dictBatteryLevelTracker.Values.Max();
                var level2 = penLog.dictBatteryLevelTracker[this.GetBatteryLevelString(2)];

                if (maxSamples == level2)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Same check as IsLevel5ReportedMax, made against the level-1 key.
        /// </summary>
        public bool IsLevel1ReportedMax(uint CurrentPenDeviceId)
        {
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return false;
            }

            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];

                if (!penLog.dictBatteryLevelTracker.ContainsKey(this.GetBatteryLevelString(1)))
                {
                    return false;
                }

                int maxSamples = penLog.dictBatteryLevelTracker.Values.Max();
                var level1 = penLog.dictBatteryLevelTracker[this.GetBatteryLevelString(1)];

                if (maxSamples == level1)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns DEVICE_TYPE_INVALID as an int when there is no table or no entry for the pen.
        /// </summary>
        public int GetPenDeviceTypeFromId(uint CurrentPenDeviceId)
        {
            int retVal = (int)ActivePenDeviceTypes.DEVICE_TYPE_INVALID;

            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return (int)ActivePenDeviceTypes.DEVICE_TYPE_INVALID;
            }


            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];                
                retVal = penLog.ActivePenDeviceType;
            }

            return retVal;
        }

        /// <summary>
        /// Gives the dictBatteryLevelTracker key for a level from 0 to 5. Any other number falls
        /// back to Level1String, so 7 or -1 are looked up as level 1.
        /// </summary>
        public string GetBatteryLevelString(int CurrentPenBatteryLevel)
        {
            switch (CurrentPenBatteryLevel)
            {
                case 0:
                    return CommonConstants.Level0String;
                case 1:
                    return CommonConstants.Level1String;
                case 2:
                    return CommonConstants.Level2String;
                case 3:
                    return CommonConstants.Level3String;
                case 4:
                    return CommonConstants.Level4String;
                case 5:
                    return CommonConstants.Level5String;
                default:
                    return CommonConstants.Level1String;
            }
        }

        /// <summary>
        /// Sets lastUpdatedTicks to 0 and empties the counts but keeps the pen's entry, so
        /// GetPenDeviceTypeFromId still returns its type. The level checks return false and the
        /// sample total is 0 until new samples arrive.
        /// </summary>
        public void ClearAllLevelBatteryLogsDictionary(uint CurrentPenDeviceId)
        {
            if (StylusEventData.Instance.penLogsAllLevel == null)
            {
                return;
            }

            if (StylusEventData.Instance.penLogsAllLevel.Contains(CurrentPenDeviceId))
            {
                LogAccumulator penLog = StylusEventData.Instance.penLogsAllLevel[CurrentPenDeviceId];
                penLog.lastUpdatedTicks = 0;
                penLog.dictBatteryLevelTracker.Clear();
            }
        }

        /// <summary>
        /// Hands the lookup to StylusEventData.Instance.GetPenTypeStringFromType.
        /// </summary>
        public string GetPenTypeString(int type)
        {
            return StylusEventData.Instance.GetPenTypeStringFromType(type);
        }
    }
}
