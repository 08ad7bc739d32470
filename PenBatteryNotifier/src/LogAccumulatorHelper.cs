/*
 * Defines a per-pen record of battery tracking state, a keyed collection whose key comes from a
 * function the caller supplies, and a helper that holds a list of records.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PenBatteryNotifier
{
    public class LogAccumulator
    {
        public Dictionary<string, int> dictBatteryLevelTracker = new Dictionary<string, int>();
        public int ActivePenDeviceType { get; set; }
        public bool IsLevel5Reported { get; set; }
        public bool IsUpdatedAfterLastWrite { get; set; }
        public UInt32 PenDeviceId { get; set; }
        public Int64 lastUpdatedTicks { get; set; }
    }

    /// <summary>
    /// KeyedCollection calls GetKeyForItem on every add, so the delegate decides identity; with
    /// item =&gt; item.PenDeviceId, adding a second record with the same id makes Add throw
    /// ArgumentException.
    /// </summary>
    public class LogAccumulatorCollection<TKey, TItem> : KeyedCollection<TKey, TItem>
    {
        Func<TItem, TKey> _getKeyForItemDelegate;

        public LogAccumulatorCollection(Func<TItem, TKey> getKeyForItemDelegate)
        {
            if (getKeyForItemDelegate == null)
            {
                throw new ArgumentNullException("Delegate passed can't be null!");
            }

            _getKeyForItemDelegate = getKeyForItemDelegate;
        }

        protected override TKey GetKeyForItem(TItem item)
        {
            return _getKeyForItemDelegate(item);
        }
    }

    public class LogAccumulatorHelper
    {
        List<LogAccumulator> penLogs = new List<LogAccumulator>();
    }
}
