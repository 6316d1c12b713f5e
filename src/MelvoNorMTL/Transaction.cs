/*
 * Gives one thread typed insert, delete, select and count calls on named tables, reaching the
 * TransactionsCoordinator through its TransactionUnit. Table access, registration, Commit and
 * Rollback first check that the unit is not disposed. Writes and READ_SYNCHRO reads then go to the
 * coordinator's write table, while READ and Fast go to its read table. Inserts, deletes and
 * commits are appended to the coordinator's transaction log when one is configured. The select
 * methods return lazy iterators, so the table is fetched only once enumeration starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoNor.Data;

namespace MelvoNor.MTL
{
    /// <summary>
    /// A transaction of one thread, made by its TransactionUnit. Writes and READ_SYNCHRO reads go
    /// through the reserved write table; READ and Fast read the committed rows of a snapshot that
    /// stays the same for the transaction.
    /// </summary>
    public class Transaction : IDisposable
    {
        private TransactionUnit _transactionUnit;

        public Transaction(TransactionUnit transactionUnit)
        {
            _transactionUnit = transactionUnit;
            // The id is copied from the unit and passed as the key to every coordinator call
            // below, whichever thread later makes the call.
            ManagedThreadId = transactionUnit.TransactionThreadId;
            NonGenerics = new TransactionNonGenerics(this);
            TransactionDistributedSupport = new TransactionDistributedSupport(transactionUnit, this);
        }

        public int ManagedThreadId { get; private set; }

        public TransactionNonGenerics NonGenerics { get; private set; }

        public TransactionDistributedSupport TransactionDistributedSupport { get; private set; }

        private TransactionsCoordinator Coordinator
        {
            get { return _transactionUnit.TransactionsCoordinator; }
        }

        public void Insert<T, T1>(string tableName, T key, T1 value)
        {
            // The log entry is written only after the indexer returns, so a write that throws is
            // not logged.
            this.GetTable<T, T1>(tableName, eSelectMode.READ_SYNCHRO)[key] = value;
            this.Log(EngineTransactionsLog.eTransactionOperationType.INSERT, tableName, key, value);
        }

        public void InsertBatch<T, T1>(string tableName, Dictionary<T, T1> data)
        {
            XTableMTL<T, T1> table = this.GetTable<T, T1>(tableName, eSelectMode.READ_SYNCHRO);
            foreach (KeyValuePair<T, T1> row in data)
            {
                table[row.Key] = row.Value;
                // The table is fetched once and each row is logged right after it is written. An
                // exception partway through leaves the earlier rows written and logged.
                this.Log(EngineTransactionsLog.eTransactionOperationType.INSERT, tableName, row.Key, row.Value);
            }
        }

        public void Delete<T, T1>(string tableName, T key)
        {
            this.GetTable<T, T1>(tableName, eSelectMode.READ_SYNCHRO).Delete(key);
            this.Log(EngineTransactionsLog.eTransactionOperationType.DELETE, tableName, key, null);
        }

        public void DeleteAll<T, T1>(string tableName)
        {
            this.GetTable<T, T1>(tableName, eSelectMode.READ_SYNCHRO).Clear();
            // Logged as a DELETE with neither key nor value set, whereas Delete above sets the
            // key.
            this.Log(EngineTransactionsLog.eTransactionOperationType.DELETE, tableName, null, null);
        }

        /// <summary>
        /// Never null: Value is the default when the key is absent.
        /// </summary>
        public TableRow<T, T1> Select<T, T1>(string tableName, eSelectMode selectMode, T key)
        {
            // Key echoes the argument, so it is set even when no row matches.
            return new TableRow<T, T1> { Key = key, Value = this.GetTable<T, T1>(tableName, selectMode).Find(key) };
        }

        public IEnumerable<TableRow<T, T1>> SelectForward<T, T1>(string tableName, eSelectMode selectMode)
        {
            return this.Rows<T, T1>(tableName, selectMode, table => table.Forward());
        }

        public IEnumerable<TableRow<T, T1>> SelectForward<T, T1>(string tableName, eSelectMode selectMode, T startKey)
        {
            return this.Rows<T, T1>(tableName, selectMode, table => table.Forward(startKey));
        }

        public IEnumerable<TableRow<T, T1>> SelectForward<T, T1>(string tableName, eSelectMode selectMode, T startKey, T endKey)
        {
            return this.Rows<T, T1>(tableName, selectMode, table => table.Forward(startKey, endKey));
        }

        public IEnumerable<TableRow<T, T1>> SelectBackward<T, T1>(string tableName, eSelectMode selectMode)
        {
            return this.Rows<T, T1>(tableName, selectMode, table => table.Backward());
        }

        public IEnumerable<TableRow<T, T1>> SelectBackward<T, T1>(string tableName, eSelectMode selectMode, T lastKey)
        {
            return this.Rows<T, T1>(tableName, selectMode, table => table.Backward(lastKey));
        }

        public IEnumerable<TableRow<T, T1>> SelectBackward<T, T1>(string tableName, eSelectMode selectMode, T lastKey, T firstKey)
        {
            // In the backward range the last key comes before the first key.
            return this.Rows<T, T1>(tableName, selectMode, table => table.Backward(lastKey, firstKey));
        }

        public ulong Count<T, T1>(string tableName, bool withLocking = false)
        {
            // With withLocking true, the count comes from the write table, which includes this
            // transaction's uncommitted changes; otherwise it comes from the snapshot.
            return this.GetTable<T, T1>(tableName, withLocking ? eSelectMode.READ_SYNCHRO : eSelectMode.READ).Count;
        }

        public TableRow<T, T1> MaxRow<T, T1>(string tableName, bool withLocking)
        {
            // The maximum row is the first row of a backward scan, and MinRow below is the first
            // of a forward scan. On an empty table FirstOrDefault gives null, unlike Select.
            return this.SelectBackward<T, T1>(tableName, withLocking ? eSelectMode.READ_SYNCHRO : eSelectMode.READ).FirstOrDefault();
        }

        public TableRow<T, T1> MinRow<T, T1>(string tableName, bool withLocking)
        {
            return this.SelectForward<T, T1>(tableName, withLocking ? eSelectMode.READ_SYNCHRO : eSelectMode.READ).FirstOrDefault();
        }

        public List<string> GetAllTablesNames()
        {
            // This makes no liveness check, so it still answers after the transaction is disposed.
            return this.Coordinator.SchemaCoordinator.GetAllTablesNames();
        }

        /// <summary>
        /// Reserves the tables in one step, before any write, so that no deadlock can appear.
        /// </summary>
        public void RegisterWriteOrSynchroReadTables(string[] tablesNames)
        {
            this.CheckIsLive();
            if (!this.Coordinator.IfUserStillCanRegisterMutatableTables(this.ManagedThreadId, tablesNames.ToList()))
            {
                throw new Exception("MelvoNor.MTL: tables can be registered only once and before any write");
            }
            // ToList gives each coordinator call its own copy, so the caller's array is not shared
            // with the coordinator.
            this.Coordinator.RegisterWriteTablesForTransaction(this.ManagedThreadId, tablesNames.ToList());
        }

        public void Commit()
        {
            this.CheckIsLive();
            // The COMMIT entry is logged only if the coordinator's Commit returns without
            // throwing.
            this.Coordinator.Commit(this.ManagedThreadId, false);
            this.Log(EngineTransactionsLog.eTransactionOperationType.COMMIT, null, null, null);
        }

        public void Rollback()
        {
            this.CheckIsLive();
            // Unlike Commit, a rollback writes no log entry.
            this.Coordinator.RollBack(this.ManagedThreadId);
        }

        public void Dispose()
        {
            // TransactionUnit notes that its disposal happens inside UnregisterTransaction, so
            // once the unit is disposed, later Dispose calls do nothing.
            if (!_transactionUnit.IsDisposed)
            {
                this.Coordinator.UnregisterTransaction(this.ManagedThreadId);
            }
        }

        /// <summary>
        /// Because this is an iterator, GetTable and its liveness check run at the first MoveNext,
        /// not when the Select method is called. A disposed transaction therefore throws during
        /// enumeration.
        /// </summary>
        private IEnumerable<TableRow<T, T1>> Rows<T, T1>(string tableName, eSelectMode selectMode, Func<XTableMTL<T, T1>, IEnumerable<Row<T, T1>>> rows)
        {
            foreach (Row<T, T1> row in rows(this.GetTable<T, T1>(tableName, selectMode)))
            {
                yield return new TableRow<T, T1> { Key = row.Key, Value = row.Record };
            }
        }

        private XTableMTL<T, T1> GetTable<T, T1>(string tableName, eSelectMode selectMode)
        {
            this.CheckIsLive();
            if (selectMode == eSelectMode.READ_SYNCHRO)
            {
                // READ_SYNCHRO takes the write table; READ and Fast are treated identically here.
                return this.Coordinator.Get_Table_Write<T, T1>(tableName, this.ManagedThreadId);
            }
            return this.Coordinator.Get_Table_Read<T, T1>(tableName, this.ManagedThreadId);
        }

        private void CheckIsLive()
        {
            if (_transactionUnit.IsDisposed)
            {
                throw new Exception("MelvoNor.MTL: TRANSACTION DOESN'T EXIST ANY MORE");
            }
        }

        private void Log(EngineTransactionsLog.eTransactionOperationType operationType, string tableName, object key, object value)
        {
            EngineTransactionsLog transactionsLog = this.Coordinator.TransactionsLog;
            // With no log configured, nothing is recorded.
            if (transactionsLog == null)
            {
                return;
            }
            var operation = new EngineTransactionsLog.TransactionOperation { TransactionOperationType = operationType, TableName = tableName, ManagedThreadId = this.ManagedThreadId };
            if (key != null)
            {
                operation.Key = key;
            }
            if (value != null)
            {
                operation.Value = value;
            }
            // Locking on the shared log object keeps entries from transactions on different
            // threads from interleaving.
            lock (transactionsLog)
            {
                transactionsLog.Log(operation);
            }
        }
    }
}
