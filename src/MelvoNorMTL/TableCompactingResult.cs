/*
 * Records what compacting one table did: sizes before and after, row count, whether it ran and any
 * exception. It also decides whether compaction is due.
 */
using System;

namespace MelvoNor.MTL
{
    public class TableCompactingResult
    {
        public enum CompactingStartegies
        {
            Compact_When_WastedToTableSize_ExceedsPercentage
        }

        public string RealTableName { get; set; }

        public ulong RFS_Before { get; set; }

        public ulong RFS_After { get; set; }

        public ulong TS_Before { get; set; }

        public ulong TS_After { get; set; }

        public ulong RecordsCount { get; set; }

        public bool Compacted { get; set; }

        public Exception CompacterException { get; set; }

        /// <summary>
        /// True when the space wasted in the raw file is more than the percentage of the table size.
        /// </summary>
        public bool If_To_Compact_ByExccedingPercentage(CompactingStartegies strategy, int percentage)
        {
            // Returning early also keeps the ulong subtraction below from wrapping when RFS_Before
            // does not exceed TS_Before.
            if (strategy != CompactingStartegies.Compact_When_WastedToTableSize_ExceedsPercentage || RFS_Before <= TS_Before)
            {
                return false;
            }
            // Example: RFS_Before 150, TS_Before 100, percentage 30: the waste of 50 times 100 is
            // 5000, which is above 3000, so this returns true. With percentage 60 it would be
            // false.
            return (RFS_Before - TS_Before) * 100.0 > TS_Before * (double)percentage;
        }
    }
}
