/*
 * Opens a table once through the coordinator's schema, then copies any registered table properties
 * onto the write table. The class hands out the write table itself, a cached snapshot for each
 * reading thread, and named snapshots for a distributed commit. A thread keeps its read snapshot,
 * and so keeps seeing the same rows, until RemoveReadLocatorsForTheThread drops it. A modification
 * counter guarded by _sync asks the schema to compact the table each time a quota is reached.
 */
using System.Collections.Generic;
using System.Threading;
using MelvoNor.Data;
using MelvoNor.MTL.Interfaces;

namespace MelvoNor.MTL
{
    /// <summary>
    /// One opened table: the write table shared by the transaction that reserves it, and a snapshot
    /// for each reading thread, taken on its first read.
    /// </summary>
    public class TableLocators<T, T1> : IReadLocator, IWriteLocator, ITransactable
    {
        private TransactionsCoordinator _transactionsCoordinator;
        private XTable<T, T1> _writeTable;
        /// <summary>
        /// Keyed by managed thread id; guarded by _sync, as is _modificationsCount.
        /// </summary>
        private Dictionary<int, XTable<T, T1>> _readTables = new Dictionary<int, XTable<T, T1>>();
        private object _sync = new object();
        private int _modificationsCount = 0;

        public TableLocators(TransactionsCoordinator transactionsCoordinator, string tableName)
        {
            _transactionsCoordinator = transactionsCoordinator;
            TableName = tableName;
            _writeTable = transactionsCoordinator.SchemaCoordinator.OpenTable<T, T1>(tableName);

            TableProperties<T, T1> tableProperties = transactionsCoordinator.TablesCoordinator.GetTableProperties<T, T1>(tableName);
            // Properties are optional. With none registered, the table keeps the settings
            // OpenTable gave it, and a null KeyMap likewise leaves the current map in place.
            if (tableProperties != null)
            {
                if (tableProperties.KeyMap != null)
                {
                    _writeTable.KeyMap = tableProperties.KeyMap;
                }
                _writeTable.CacheCapacity = tableProperties.CacheCapacity;
                _writeTable.BlockCapacity = tableProperties.BlockCapacity;
                _writeTable.RecordPersist = tableProperties.RecordPersist;
            }
        }

        public string TableName { get; private set; }

        public ITransaction MelvoNorITransaction
        {
            get { return _writeTable; }
        }

        XTable IReadLocator.XTable
        {
            get { return GetReadTableLocator(Thread.CurrentThread.ManagedThreadId); }
        }

        XTable IWriteLocator.XTable
        {
            get { return _writeTable; }
        }

        public XTable<T, T1> GET_WRITE_TABLE()
        {
            return _writeTable;
        }

        public XTable<T, T1> GetReadTableLocator(int threadId)
        {
            lock (_sync)
            {
                XTable<T, T1> readTable;
                // A thread's first read snapshots the write table as it stands at that moment.
                // Later reads by the same thread reuse that snapshot and miss newer commits until
                // it is removed.
                if (!_readTables.TryGetValue(threadId, out readTable))
                {
                    readTable = _writeTable.Snapshot();
                    _readTables.Add(threadId, readTable);
                }
                return readTable;
            }
        }

        public void RemoveReadLocatorsForTheThread(int threadId)
        {
            lock (_sync)
            {
                _readTables.Remove(threadId);
            }
        }

        /// <summary>
        /// Counts the modifications of the table, a change of many rows as the whole quota, and asks
        /// for compaction each time the quota is reached.
        /// </summary>
        public void IntentToModifyRecord(bool manyRecords)
        {
            bool quotaIsReached;
            lock (_sync)
            {
                // Single-row changes raise the count by one until it reaches the quota; a many-row
                // change sets it to the quota at once. Either way, reaching the quota resets the
                // count to 0 and triggers one compaction request.
                _modificationsCount = manyRecords ? RalranorTablesCompactor._MIN_QUANTITY_FOR_COMPACTION_START : _modificationsCount + 1;
                quotaIsReached = _modificationsCount >= RalranorTablesCompactor._MIN_QUANTITY_FOR_COMPACTION_START;
                if (quotaIsReached)
                {
                    _modificationsCount = 0;
                }
            }

            // Compaction is requested only after the lock is released, so _sync is not held while
            // the schema compacts.
            if (quotaIsReached)
            {
                _transactionsCoordinator.SchemaCoordinator.RalranorTablesSchema.CompactTable(TableName);
            }
        }

        public void SnapshotReadLocator(long transactionId)
        {
            // Registers a snapshot of the current write table under a name built from the
            // transaction id. RestoreLocatorsFromSnapshot later finds it by the same id.
            _transactionsCoordinator.SchemaCoordinator.RegisterSnapshotTable(new Locator(SnapshotName(transactionId)), _writeTable.Snapshot());
        }

        public void RestoreLocatorsFromSnapshot(long transactionId)
        {
            _transactionsCoordinator.SchemaCoordinator.RestoreTableFromSnapshot(TableName, SnapshotName(transactionId));
        }

        private string SnapshotName(long transactionId)
        {
            // For transaction 42 and table Cars this gives @sys_trs_42_Cars, so both snapshot
            // calls must receive the same id.
            return "@sys_trs_" + transactionId.ToString() + "_" + TableName;
        }
    }
}
