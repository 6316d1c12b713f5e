/*
 * Manages one transaction per managed thread on top of a storage engine. Each TransactionUnit is
 * kept in a dictionary keyed by thread id and guarded by a reader-writer lock. Write tables are
 * reserved through RegisterWriteTablesForTransaction, which waits on a shared ManualResetEvent
 * while another transaction holds a requested table, and terminates a transaction that would wait
 * in a cycle; read tables are handed out through ReadLocatorsHandler. Commit, RollBack and
 * distributed commit first run the storage-level operation under _SYNC_COMMIT and a read lock on
 * the operatable flag, then update in-memory state through the unit; an in-memory failure stops
 * the whole engine. Distributed commits record their tables in a system table so that
 * RestoreTablesFromSnapshots can undo failed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoNor.Data;
using MelvoNor.MTL.Interfaces;
using System.Threading;
using MelvoNor.MTL.Utils.Serialization;

namespace MelvoNor.MTL
{
    /// <summary>
    /// Every public entry point that takes a transactionThreadId looks the unit up again and throws
    /// if it has been unregistered in the meantime, so any of them can fail after another thread's
    /// error or an engine stop.
    /// </summary>
    public class TransactionsCoordinator
    {

        //Reason: commit of the tables which are in Transactions MUST BE MADE.
        public object _SYNC_COMMIT = new object();

        /// <summary>
        /// The three sub-coordinators below are created in the constructor with a back-reference to
        /// this coordinator, while the transactions log is only set from outside through
        /// TransactionsLog.
        /// </summary>
        private StorageEngine _storageEngine;
        private SchemaCoordinator _schemaCoordinator;
        private TablesCoordinator _tablesCoordinator;
        private ReadLocatorsHandler _readLocatorsHandler;
        private EngineTransactionsLog _engineTransactionLog;

        public StorageEngine StorageEngine
        {
            get { return _storageEngine; }
        }

        public EngineTransactionsLog TransactionsLog
        {
            get { return _engineTransactionLog; }
            set { _engineTransactionLog = value; }
        }


        /// <summary>
        /// Starts true and is only set to false by StopEngine or the DbIsOperatable setter; nothing
        /// in this class sets it back to true.
        /// </summary>
        private bool _dbIsOperatable = true;
        /// <summary>
        /// Commit, RollBack and DistributedCommitStart hold the read side for the whole storage
        /// commit, so StopEngine's write lock waits until commits already in progress have
        /// finished.
        /// </summary>
        private ReaderWriterLockSlim _sync_dbIsOperatable = new ReaderWriterLockSlim();

        public SchemaCoordinator SchemaCoordinator
        {
            get { return _schemaCoordinator; }
        }

        public TablesCoordinator TablesCoordinator
        {
            get { return _tablesCoordinator; }
        }

        public ReadLocatorsHandler ReadLocatorsHandler
        {
            get { return _readLocatorsHandler; }
        }

        /// <summary>
        /// Reads and writes go through the reader-writer lock, so a caller never sees a
        /// half-finished stop; GetTransaction uses this getter to refuse new transactions once the
        /// engine is down.
        /// </summary>
        public bool DbIsOperatable
        {
            get
            {
                _sync_dbIsOperatable.EnterReadLock();
                try
                {
                    return this._dbIsOperatable;
                }
                finally
                {
                    _sync_dbIsOperatable.ExitReadLock();
                }
            }
            set
            {
                _sync_dbIsOperatable.EnterWriteLock();
                try
                {
                    this._dbIsOperatable = value;
                }
                finally
                {
                    _sync_dbIsOperatable.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Key-int->ThreadId, Value-<TransactionUnit>
        /// </summary>
        private Dictionary<int, TransactionUnit> _transactions = new Dictionary<int, TransactionUnit>();
        /// <summary>
        /// Guards _transactions only; UnregisterTransaction and RegisterWriteTablesForTransaction
        /// take it separately and must not call each other while holding it.
        /// </summary>
        private ReaderWriterLockSlim _sync_transactions = new ReaderWriterLockSlim();

        /// <summary>
        /// Sub-coordinators receive this instance, so they must not use members of it that are
        /// still null during construction, such as TransactionsLog.
        /// </summary>
        public TransactionsCoordinator(StorageEngine storageEngine)
        {
            this._storageEngine = storageEngine;
            this._schemaCoordinator = new SchemaCoordinator(this);
            this._tablesCoordinator = new TablesCoordinator(this);
            this._readLocatorsHandler = new ReadLocatorsHandler(this);
        }

        /// <summary>
        /// This method makes instance of the inner MTL transaction mechanism.
        /// Get the transaction calling this method.
        /// </summary>
        /// <returns>Transaction</returns>
        public Transaction GetTransaction()
        {
            //Check if DB is operatable.
            if (this.DbIsOperatable == false) return null;

            // The unit is built before the check below because its TransactionThreadId is the key
            // that is looked up.
            TransactionUnit tu = new TransactionUnit(this);

            bool userIsWrongForSafeMC = false;
            this._sync_transactions.EnterReadLock();
            try
            {
                //This can happens if the transaction is obtained nested.
                if (this._transactions.ContainsKey(tu.TransactionThreadId))
                {
                    userIsWrongForSafeMC = true;
                }
            }
            finally
            {
                this._sync_transactions.ExitReadLock();
            }

            // A second GetTransaction on a thread that already has one disposes and drops the
            // earlier transaction, then retries from the start; the retry finds the key free and
            // registers a fresh unit.
            if (userIsWrongForSafeMC)
            {
                this.UnregisterTransaction(tu.TransactionThreadId);
                return this.GetTransaction();
            }

            // Registering needs the write lock, which is taken only after the read lock above is
            // released, because ReaderWriterLockSlim by default does not allow upgrading a held
            // read lock.
            this._sync_transactions.EnterWriteLock();
            try
            {
                try
                {
                _transactions.Add(tu.TransactionThreadId, tu);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            finally
            {
                this._sync_transactions.ExitWriteLock();
            }

            return tu.Transaction;
        }

        /// <summary>
        /// Returns null rather than throwing when the thread has no transaction; callers turn that
        /// into the "DOESN'T EXIST ANY MORE" exception.
        /// </summary>
        private TransactionUnit GetTransactionUnit(int transactionThreadId)
        {
            TransactionUnit tu = null;

            this._sync_transactions.EnterReadLock();
            try
            {
                try
                {
                    _transactions.TryGetValue(transactionThreadId, out tu);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            finally
            {
                this._sync_transactions.ExitReadLock();
            }

            return tu;
        }

        /// <summary>
        /// Safe to call for an id that is not registered: the lookup returns null, nothing is
        /// removed, but the event is still signalled.
        /// </summary>
        public void UnregisterTransaction(int transactionThreadId)
        {
            
            TransactionUnit tu = this.GetTransactionUnit(transactionThreadId);
            if (tu != null)
            {
                this._sync_transactions.EnterWriteLock();
                try
                {
                    try
                    {
                        tu.Dispose();
                        // The unit is disposed before it is removed, and read locators are
                        // released while the write lock is still held, so no other thread can see
                        // the entry half torn down.
                        _transactions.Remove(tu.Transaction.ManagedThreadId);

                        this.ReadLocatorsHandler.TransactionIsFinished(transactionThreadId);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                finally
                {
                    this._sync_transactions.ExitWriteLock();
                }
            }

            // Signalling the shared event wakes every thread blocked in
            // RegisterWriteTablesForTransaction; each one rescans, and those whose tables are now
            // free take them while the rest reset the event and wait again.
            this.mreWriteTransactionLock.Set();
        }

        public void UnregisterAllTransactions()
        {
            this._sync_transactions.EnterWriteLock();
            try
            {
                try
                {
                    foreach (TransactionUnit tu in _transactions.Values)
                    {
                        // Each unit is disposed under the write lock, so no lookup can hand out a
                        // unit in the middle of this loop.
                        tu.Dispose();
                    }

                    _transactions.Clear();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            finally
            {
                this._sync_transactions.ExitWriteLock();
            }
            // Wakes every reservation waiter. Their next pass finds their own transaction gone and
            // throws.
            this.mreWriteTransactionLock.Set();
        }

        //Used for tables that are mutatable.
        /// <summary>
        /// Introduces deadlock, locks until all tables are preregistered for fully usage.
        /// </summary>
        /// <param name="transactionThreadId"></param>
        /// <param name="tablesNames"></param>
        public void RegisterWriteTablesForTransaction(int transactionThreadId, List<string> tablesNames)
        {
            // lockWillAppear means another transaction holds a requested table, so this thread
            // must wait; awaitingReservationIncludeTablesInDL means that transaction is itself
            // waiting for a table this one holds, so waiting would never end.
            bool lockWillAppear = false;
            bool finishHim = false;
            bool awaitingReservationIncludeTablesInDL = false;

            TransactionUnit userThreadTransactionUnit = null;
            Exception scanException = null;

            // Each pass rescans all transactions from scratch, because any unregister may have
            // freed tables or removed this transaction while it slept.
            while (true)
            {
                lockWillAppear = false;
                finishHim = false;
                awaitingReservationIncludeTablesInDL = false;

                // _sync_dl serializes the scan, the Reset and the final reservation, so two
                // threads cannot both find a table free and take it in the same moment.
                lock (this._sync_dl)
                {
                    this._sync_transactions.EnterReadLock();
                    try
                    {
                        try
                        {
                            this._transactions.TryGetValue(transactionThreadId, out userThreadTransactionUnit);
                            // A transaction that was unregistered, for example by another thread's
                            // failure or an engine stop, ends the wait with an error.
                            if (userThreadTransactionUnit == null) throw new Exception("MelvoNor.MTL: TRANSACTION DOESN'T EXIST ANY MORE");

                            //No need to do any deadlocking if use did the right thing from the begining
                            if (tablesNames.Except(userThreadTransactionUnit.GetTransactionWriteTablesNames()).Count() == 0) break;

                            // Only other transactions are checked against the request, and the
                            // scan stops at the first table conflict it finds.
                            foreach (KeyValuePair<int, TransactionUnit> kvp in this._transactions
                                .Where(r => r.Value.TransactionThreadId != transactionThreadId))
                            {
                                foreach (string tn in kvp.Value.GetTransactionWriteTablesNames())
                                {
                                    if (tablesNames.Contains(tn))
                                    {
                                        //Determine the deadlock state
                                        userThreadTransactionUnit.AddTransactionWriteTablesAwaitingReservation(tablesNames);

                                        // Example: T1 holds A and asks for B, while T2 holds B and
                                        // is waiting for A. T1 finds B in T2, marks B as awaited,
                                        // and the intersection of its own {A} with T2's awaiting
                                        // {A} is not empty, so T1 is terminated and T2 can go on.
                                        if (userThreadTransactionUnit.GetTransactionWriteTablesNames().Intersect(kvp.Value.GetTransactionWriteTablesAwaitingReservation()).Count() > 0)
                                        {
                                            awaitingReservationIncludeTablesInDL = true;
                                        }
                                        //end deadlock determinance

                                        lockWillAppear = true;
                                        // In the deadlock case the loop breaks before Reset, so
                                        // the event stays signalled; otherwise Reset makes the
                                        // WaitOne below block until some transaction unregisters.
                                        finishHim = true;

                                        //finish him
                                        if (awaitingReservationIncludeTablesInDL) break;
                                        //end finish him

                                        //Block
                                        this.mreWriteTransactionLock.Reset();
                                        break;
                                    }
                                }
                                if (finishHim) break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the scan, including the missing-transaction case, is
                            // kept and rethrown after the lock is released, wrapped with the
                            // coordinator prefix.
                            scanException = ex;
                        }
                    }
                    finally
                    {
                        this._sync_transactions.ExitReadLock();
                    }

                    // Unregistered only once the read lock is let go, since it takes the same lock.
                    if (scanException != null)
                    {
                        this.UnregisterTransaction(transactionThreadId);
                        throw new Exception("MelvoNor.MTL: Transaction COORD: " + scanException.ToString());
                    }

                    // No other transaction holds any requested table, so all of them are reserved
                    // at once and removed from this transaction's awaiting list.
                    if (!lockWillAppear)
                    {
                        //This means that the lock will not appear -> write the tables for which transaction can write.
                        userThreadTransactionUnit.ClearTransactionWriteTablesAwaitingReservation(tablesNames);
                        foreach (string tn in tablesNames)
                        {
                            // The name is reserved with null locators; Get_Table_Write later calls
                            // AddTransactionWriteTable again for the same name with the real
                            // locators.
                            userThreadTransactionUnit.AddTransactionWriteTable(tn, null);
                        }
                        break;
                    }
                } //end lock(this._sync_dl)

                // The thrown exception leaves the loop; the transaction is already unregistered,
                // so the caller's later calls with this id fail as well.
                if (awaitingReservationIncludeTablesInDL)
                {
                    this.UnregisterTransaction(transactionThreadId);
                    throw new Exception("MelvoNor.MTL: Transaction is in a deadlock, will be terminated, use RegisterWriteOrReadCommitedTables method to avoid deadlocks!");
                }

                // Waits outside _sync_dl, so the thread that will call Set can still take that
                // lock in its own reservation.
                if (lockWillAppear) this.mreWriteTransactionLock.WaitOne();
            }
        }

        /// <summary>
        /// True only while the transaction exists and has reserved no write table yet, since a
        /// reservation made in one batch cannot form a wait cycle with later ones.
        /// </summary>
        public bool IfUserStillCanRegisterMutatableTables(int transactionThreadId, List<string> tablesNames)
        {
            TransactionUnit tu = null;
            this._sync_transactions.EnterReadLock();
            try
            {
                _transactions.TryGetValue(transactionThreadId, out tu);

                if (tu == null) return false;

                if (tu.GetTransactionWriteTablesNames().Count() > 0) return false;

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                this._sync_transactions.ExitReadLock();
            }
        }

        /// <summary>
        /// The calling thread must be the one the transaction belongs to; if it is not, the
        /// transaction is destroyed, so misuse from a second thread also ends the owner's
        /// transaction.
        /// </summary>
        public XTableMTL<TKey, TValue> Get_Table_Write<TKey, TValue>(string tableName, int transactionThreadId)
        {
            TransactionUnit tu = this.GetTransactionUnit(transactionThreadId);
            if (tu != null)
            {
                //Check if the transaction user is the true one
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != transactionThreadId)
                {
                    this.UnregisterTransaction(transactionThreadId);
                    throw new Exception("MelvoNor.MTL: ONE TRANSACTION CAN BE USED ONLY FROM ONE THREAD");
                }

                // This may block until conflicting transactions finish, or throw after
                // unregistering when a wait cycle is detected.
                this.RegisterWriteTablesForTransaction(transactionThreadId, new List<string> { tableName });
                TableLocators<TKey, TValue> locators = this._tablesCoordinator.GetTable<TKey, TValue>(tableName);
                if (locators == null)
                {
                    this.UnregisterTransaction(transactionThreadId);
                    throw new Exception("MelvoNor.MTL: CAN'T GET TABLE " + tableName);
                }

                // The unit keeps the locators so that Commit and RollBack can reach this table's
                // storage transaction through GetTransactionWriteTables.
                tu.AddTransactionWriteTable(tableName, locators);

                // The wrapper is built on the table's write view, which is shared through its
                // locators, not on a per-transaction read snapshot.
                XTable<TKey, TValue> unendingTable = locators.GET_WRITE_TABLE();

                return new XTableMTL<TKey, TValue>(unendingTable, tableName, this);
            }
            else
            {
                throw new Exception("MelvoNor.MTL: TRANSACTION DOESN'T EXIST ANY MORE");
            }
        }

        /// <summary>
        /// Reads reserve nothing and never wait for writers; a missing table still destroys the
        /// transaction.
        /// </summary>
        public XTableMTL<TKey, TValue> Get_Table_Read<TKey, TValue>(string tableName, int transactionThreadId)
        {
            TransactionUnit tu = this.GetTransactionUnit(transactionThreadId);
            if (tu != null)
            {
                //Check if the transaction user is the true one
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != transactionThreadId)
                {
                    this.UnregisterTransaction(transactionThreadId);
                    throw new Exception("MelvoNor.MTL: ONE TRANSACTION CAN BE USED ONLY FROM ONE THREAD");
                }

                // The read locator is registered with the handler before the table is resolved,
                // and UnregisterTransaction later releases it through TransactionIsFinished.
                this.ReadLocatorsHandler.ReadLocatorStarted(tableName, transactionThreadId);

                TableLocators<TKey, TValue> locators = this._tablesCoordinator.GetTable<TKey, TValue>(tableName);

                if (locators == null)
                {
                    this.UnregisterTransaction(transactionThreadId);
                    throw new Exception("MelvoNor.MTL: CAN'T GET TABLE " + tableName);
                }

                // Each transaction gets its own read locator keyed by its thread id, so it reads a
                // view chosen for it alone and not the shared write table.
                return new XTableMTL<TKey, TValue>(locators.GetReadTableLocator(transactionThreadId), tableName, this);
            }
            else
            {
                throw new Exception("MelvoNor.MTL: TRANSACTION DOESN'T EXIST ANY MORE");
            }
        }

        /// <summary>
        /// Created signalled, so WaitOne returns at once until a conflict calls Reset; one event
        /// serves all waiting transactions.
        /// </summary>
        private ManualResetEvent mreWriteTransactionLock = new ManualResetEvent(true);
        private object _sync_dl = new object();

        private object lock_transactionInfoTable = new object();
        private XTable<long, string> transactionInfoTable;

        /// <summary>
        /// Phase one of a distributed commit. Each write table's read locator is snapshotted under
        /// the id and the table list is persisted before the storage commit, so a crash after this
        /// point can be undone by RestoreTablesFromSnapshots.
        /// </summary>
        public void DistributedCommitStart(TransactionUnit transactionUnit, long transactionId)
        {
            try
            {
                DstTranInfo dstTranInfo = new DstTranInfo();
                dstTranInfo.TransactionId = transactionId;

                //Creating snapshots of needed tables.
                foreach (ITransactable it in transactionUnit.GetTransactionWriteTables())
                {
                    it.SnapshotReadLocator(transactionId);
                    dstTranInfo.TransactionTables.Add(it.TableName);
                }

                lock (this.lock_transactionInfoTable)
                {
                    // The lazy open sits inside the lock so that two threads starting distributed
                    // commits do not both open the table.
                    if (this.transactionInfoTable == null)
                        this.transactionInfoTable =
                            this._schemaCoordinator.OpenTable<long, string>("@sys_dstTranInfo");

                    this.transactionInfoTable[transactionId] = dstTranInfo.SerializeXml();

                    this.transactionInfoTable.Commit();//Persist changes only for this table, non other.
                }                

                this._sync_dbIsOperatable.EnterReadLock();
                try
                {
                    // When the engine is already stopped, the record and snapshots stay persisted
                    // but no storage commit runs, and the method returns without error.
                    if (!this._dbIsOperatable) return;

                    //Those transactions are to force the AtomicCommit of the DST into safe sync mode
                    Data.Transaction pseudoTransaction = new Data.Transaction(this._storageEngine,
                                        transactionUnit.GetTransactionWriteTables().Select(r => r.MelvoNorITransaction).ToArray());
                    // All write tables are committed together through one Data.Transaction,
                    // serialized with every other storage commit by _SYNC_COMMIT.
                    lock (this._SYNC_COMMIT)
                        pseudoTransaction.Commit();
                }
                catch (Exception ex)
                {
                    this.UnregisterTransaction(transactionUnit.TransactionThreadId);
                    throw new Exception("MelvoNor.MTL.TransactionsCoordinator.SnapshotInTransactionWriteTables: NATIVE COMMIT FAILED " + ex.ToString());
                }
                finally
                {
                    this._sync_dbIsOperatable.ExitReadLock();
                }
            }
            catch (Exception ex)
            {
                // A failed storage commit is wrapped twice, first by the inner catch that also
                // unregisters the transaction and then here; snapshot or record failures are
                // wrapped only here and leave the transaction registered.
                throw new Exception("MelvoNor.MTL.TransactionsCoordinator.SnapshotInTransactionWriteTables: " + ex.ToString());
            }
        }

        /// <summary>
        /// Phase two: applies the in-memory commit. Any failure stops the engine, and
        /// StopEngineInFailureCase always throws.
        /// </summary>
        public void DistributedCommitEnd(TransactionUnit transactionUnit)
        {
            try
            {
                transactionUnit.Commit();
            }
            catch (Exception ex)
            {
                this.StopEngineInFailureCase("In Memory Synchronization failed in Commit. \r\n" + ex.ToString());
            }
        }

        /// <summary>
        /// Puts each write table's locators back to the snapshot taken under the same id in
        /// DistributedCommitStart, then deletes its record so recovery will not restore it again.
        /// </summary>
        public void DistributedRollback(TransactionUnit transactionUnit, long transactionId)
        {
            foreach (ITransactable it in transactionUnit.GetTransactionWriteTables())
            {
                it.RestoreLocatorsFromSnapshot(transactionId);
            }

            lock (this.lock_transactionInfoTable)
            {
                if (this.transactionInfoTable == null)
                    this.transactionInfoTable =
                        this._schemaCoordinator.OpenTable<long, string>("@sys_dstTranInfo");

                this.transactionInfoTable.Delete(transactionId);
                this.transactionInfoTable.Commit();//Persist changes only for this table, non other.
            }
        }

        public void RestoreTablesFromSnapshots(List<long> failedDistributedTransactionsIds)
        {
            if (this.transactionInfoTable == null)
                this.transactionInfoTable =
                    this._schemaCoordinator.OpenTable<long, string>("@sys_dstTranInfo");


            DstTranInfo dstTranInfo = null;

            // Ids are undone from highest to lowest, for example 5, 9, 7 become 9, 7, 5, so later
            // changes are rolled back before the earlier ones they were built on.
            foreach (long transactionId in failedDistributedTransactionsIds.OrderByDescending(r => r))
            {
                dstTranInfo = this.transactionInfoTable[transactionId].DeserializeXml<DstTranInfo>();

                // A record that deserializes to null restores nothing, but its id is still deleted
                // below.
                if (dstTranInfo != null)
                {
                    foreach (string tableName in dstTranInfo.TransactionTables)
                    {
                        this._schemaCoordinator.RestoreTableFromSnapshot(tableName, "@sys_trs_" + transactionId.ToString() + "_" + tableName);
                    }
                }

                lock (this.lock_transactionInfoTable)
                {
                    this.transactionInfoTable.Delete(transactionId);
                    this.transactionInfoTable.Commit();//Persist changes only for this table, non other.
                }
            }
        }

        /// <summary>
        /// Storage commit first, in-memory commit second. With zero write tables nothing reaches
        /// storage, with one its transaction commits directly, and with several either each commits
        /// on its own (ignoreTransaction) or all commit atomically as one Data.Transaction.
        /// </summary>
        public void Commit(int transactionThreadId, bool ignoreTransaction)
        {

            TransactionUnit tu = this.GetTransactionUnit(transactionThreadId);
            if (tu != null)
            {
                this._sync_dbIsOperatable.EnterReadLock();
                try
                {
                    // After a stop the method returns quietly and the in-memory commit below is
                    // skipped as well.
                    if (!this._dbIsOperatable) return;

                    ITransaction[] itrans = tu.GetTransactionWriteTables().Select(r => r.MelvoNorITransaction).ToArray();
                    if (itrans.Count() != 0)
                    {
                        if (itrans.Count() == 1)
                        {
                            lock (this._SYNC_COMMIT)
                                itrans[0].Commit();
                        }
                        else
                        {
                            // With ignoreTransaction each table commits separately, so a failure
                            // part way through leaves the earlier tables committed.
                            if (ignoreTransaction)
                            {
                                lock (this._SYNC_COMMIT)
                                {
                                    foreach (ITransaction it in itrans) it.Commit();

                                }
                            }
                            else
                            {

                                Data.Transaction pseudoTransaction = new Data.Transaction(this._storageEngine, itrans);
                                lock (this._SYNC_COMMIT)
                                    pseudoTransaction.Commit();

                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A storage failure destroys the transaction before the exception leaves, so
                    // its reservations are freed and waiters are woken.
                    this.UnregisterTransaction(transactionThreadId);
                    throw new Exception("MelvoNor.MTL: NATIVE COMMIT FAILED " + ex.ToString());
                }
                finally
                {
                    this._sync_dbIsOperatable.ExitReadLock();
                }

                try
                {
                    // Runs only after the storage commit succeeded; if memory and storage disagree
                    // here, the engine is stopped, and that call throws.
                    tu.Commit();
                }
                catch (Exception ex)
                {
                    this.StopEngineInFailureCase("In Memory Synchronization failed in Commit. \r\n" + ex.ToString());
                }
            }
            else
            {
                throw new Exception("MelvoNor.MTL: TRANSACTION DOESN'T EXIST ANY MORE");
            }
        }

        /// <summary>
        /// Mirrors Commit: storage rollback of all write tables as one Data.Transaction, then the
        /// in-memory rollback; a stopped engine makes it return without doing either.
        /// </summary>
        public void RollBack(int transactionThreadId)
        {

            TransactionUnit tu = this.GetTransactionUnit(transactionThreadId);
            if (tu != null)
            {
                
                this._sync_dbIsOperatable.EnterReadLock();
                try
                {
                    if (!this._dbIsOperatable) return;

                    Data.Transaction pseudoTransaction = new Data.Transaction(this._storageEngine,
                                        tu.GetTransactionWriteTables().Select(r => r.MelvoNorITransaction).ToArray());

                    // Unlike Commit, this always builds the combined transaction, even for zero or
                    // one table.
                    lock (this._SYNC_COMMIT)
                        pseudoTransaction.Rollback();
                }
                catch (Exception ex)
                {
                    this.UnregisterTransaction(transactionThreadId);
                    throw new Exception("MelvoNor.MTL: NATIVE ROLLBACK FAILED " + ex.ToString());
                }
                finally
                {
                    this._sync_dbIsOperatable.ExitReadLock();
                }

                try
                {
                    tu.RollBack();
                }
                catch (Exception ex)
                {
                    // An in-memory rollback failure stops the engine and throws from there.
                    this.StopEngineInFailureCase("In Memory Synchronization failed in Rollback. \r\n" + ex.ToString());
                }
            }
            else
            {
                throw new Exception("MelvoNor.MTL: TRANSACTION DOESN'T EXIST ANY MORE");
            }
        }

        /// <summary>
        /// Always ends by throwing. Stops the engine, disposing storage and unregistering every
        /// transaction.
        /// </summary>
        public void StopEngineInFailureCase(Exception exception)
        {
            //This must be the first call to give the possibility to already made commits to make backup copies.
            bool dbIsOperatable = this.DbIsOperatable;

            //Stopping engine.
            this.StopEngine();

            Exception ex = null;

            // Only the call that finds the engine still running wraps the cause in the "not
            // operatable" message; later calls rethrow their cause as given.
            if (dbIsOperatable)
                ex = new Exception("MelvoNor.MTL: DB is not operatable anymore, reinitialze the instance. \r\n InnerException: " + exception.ToString());
            else
                ex = exception;

            throw ex;
        }

        public void StopEngineInFailureCase(string exception)
        {
            this.StopEngineInFailureCase(new Exception(exception));
        }

        /// <summary>
        /// Order matters: the flag is cleared under the write lock first, so commits in progress
        /// finish and new ones see the stop; then transactions are dropped, which wakes waiters so
        /// they throw; only then is storage disposed.
        /// </summary>
        public void StopEngine()
        {
            this._sync_dbIsOperatable.EnterWriteLock();
            try
            {
                this._dbIsOperatable = false;
            }
            finally
            {
                this._sync_dbIsOperatable.ExitWriteLock();
            }
          
            // Waiters in RegisterWriteTablesForTransaction wake here, find their transaction gone
            // and throw instead of blocking forever.
            this.UnregisterAllTransactions();
           
            this._storageEngine.Dispose();
        }
    }
}
