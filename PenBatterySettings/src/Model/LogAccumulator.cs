/*
 * Holds per-pen state and two process-wide singletons. StylusEventData keeps a LogAccumulator for
 * each pen, keyed by its PenDeviceId, and turns pen type codes into display strings.
 * StylusEventMonitor holds three stylus and display flags. Each singleton is built on the first
 * read of its Instance property and reused afterward.
 */
using System;
using System.Collections.Generic;

namespace PenBatterySettings.Model
{
    public class LogAccumulator
    {
        public Dictionary<string, int> dictBatteryLevelTracker = new Dictionary<string, int>();

        /// <summary>
        /// Holds an ActivePenDeviceTypes code as an int; StylusEventData.GetPenTypeStringFromType
        /// turns it into text, so 2 gives the ASIC string.
        /// </summary>
        public int ActivePenDeviceType { get; set; }
        public bool IsLevel5Reported { get; set; }
        public bool IsUpdatedAfterLastWrite { get; set; }
        /// <summary>
        /// This is the item's key in penLogsAllLevel. If it changes after the item is added, the
        /// collection's lookup still uses the old key.
        /// </summary>
        public uint PenDeviceId { get; set; }
        public long lastUpdatedTicks { get; set; }

        public LogAccumulator()
        {
        }
    }

    /// <summary>
    /// The collection class to hold all the connected LogAccumulator items.
    /// Since the LogAccumulator has the penDeviceId as its member, this class also
    /// uses the delegate function to get unique pid from the item itself.
    /// </summary>
    public class LogAccumulatorCollection<TKey, TItem> : System.Collections.ObjectModel.KeyedCollection<TKey, TItem>
    {
        /// <summary>
        /// Reads the key out of an item, so callers never pass keys separately when adding.
        /// </summary>
        private readonly Func<TItem, TKey> _getKeyForItemDelegate;

        public LogAccumulatorCollection(Func<TItem, TKey> getKeyForItemDelegate)
        {
            // Checked at construction because KeyedCollection calls GetKeyForItem on every insert.
            if (getKeyForItemDelegate == null)
                throw new ArgumentNullException("Delegate passed can't be null!");

            _getKeyForItemDelegate = getKeyForItemDelegate;
        }

        /// <summary>
        /// Called by KeyedCollection on each insert. Adding a second item with an existing key
        /// throws ArgumentException.
        /// </summary>
        protected override TKey GetKeyForItem(TItem item)
        {
            return _getKeyForItemDelegate(item);
        }
    }

    /// <summary>
    /// The class for the global data holder.
    /// </summary>
    public class StylusEventData
    {
        /// <summary>
        /// With a uint key, penLogsAllLevel[5u] looks up the pen whose id is 5, while
        /// penLogsAllLevel[5] with an int picks the item at position 5.
        /// </summary>
        public LogAccumulatorCollection<uint, LogAccumulator>
            penLogsAllLevel = new LogAccumulatorCollection<uint, LogAccumulator>(LogAccumulator => LogAccumulator.PenDeviceId);

        private Dictionary<int, string> pentypes;

        // Singleton instance
        private static StylusEventData instance;
        public static StylusEventData Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new StylusEventData();
                }
                return instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get an object, and the type table is filled
        /// once.
        /// </summary>
        private  StylusEventData()
        {
            InitPenTypesDictionary();
        }

        private void InitPenTypesDictionary()
        {
            if (pentypes == null)
            {
                pentypes = new Dictionary<int, string>();
            }

            // DEVICE_TYPE_INVALID is not added, so code 0 falls through to an empty string.
            // Dictionary.Add would throw on a repeated code.
            pentypes.Add((int)ActivePenDeviceTypes.DEVICE_TYPE_ASIC_AAAA, Common.CommonConstants.PenTypeASICAAAA);
            pentypes.Add((int)ActivePenDeviceTypes.DEVICE_TYPE_MCU_AAAA, Common.CommonConstants.PenTypeMCUAAAA);
            pentypes.Add((int)ActivePenDeviceTypes.DEVICE_TYPE_SUPERCAP_AAAA, Common.CommonConstants.PenTypeSuperCap);
        }

        /// <summary>
        /// For example, 3 returns the SuperCap string, while 0 or 7 returns String.Empty rather
        /// than throwing.
        /// </summary>
        public String GetPenTypeStringFromType(int type)
        {
            string ret = String.Empty;
            if (pentypes.ContainsKey(type))
            {
                ret = pentypes[type];
            }
            return ret;
        }

    }

    /// <summary>
    /// The class for tracking down stylus event like stylusenter, stylusdown.
    /// </summary>
    public class StylusEventMonitor
    {
        // Singleton instance
        private static StylusEventMonitor instance;
        // Singleton instnace getter
        public static StylusEventMonitor Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new StylusEventMonitor();
                }
                return instance;
            }
        }

        private StylusEventMonitor()
        {
            // Set explicitly; the other two flags start false by default.
            IsBatteryStatusDisplaying = false;
        }

        private bool isStylusEnter;
        public bool IsStylusEnter
        {
            get { return isStylusEnter; }
            set { isStylusEnter = value; }
        }

        private bool isStylusDown;
        public bool IsStylusDown
        {
            get { return isStylusDown; }
            set { isStylusDown = value; }
        }

        private bool isBatteryStatusDisplaying;
        public bool IsBatteryStatusDisplaying
        {
            get { return isBatteryStatusDisplaying; }
            set { isBatteryStatusDisplaying = value; }
        }
    }
}
