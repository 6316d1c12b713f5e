/*
 * Coordinates a commit that spans several transactions by keeping a header row for each
 * distributed commit in progress in one shared database. The static transactionsDb field is shared
 * by every method here and by MelvoNorMTLengine: its Init reads GetFailedTransactionsList, and its
 * Dispose calls DisposeDistributedTransactionDb. CreateDistributedTransactionsDb must run before
 * CommitDistributedTransactions, which throws otherwise. A header is written before the first
 * participant starts committing and deleted once all have started, so a header left behind marks a
 * commit that did not finish. Ids come from a counter guarded by a lock.
 */
namespace MelvoNor.MTL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class DistributedTransactionCoordinator
    {
        /// <summary>
        /// Seeded once from the local clock's ticks when the class is first used; each id is this
        /// value plus the number of ids handed out so far.
        /// </summary>
        static long baseValue = DateTime.Now.Ticks;

        static object sync_dt = new object();

        public static long GetDistributedTransactionId
        {
            get
            {
                long val;
                // Increment and copy happen under one lock, so concurrent callers never get the
                // same id. With baseValue at 1000, two calls return 1001 and 1002, in whichever
                // order they take the lock; val is copied inside the lock so a later increment
                // can't leak into the return.
                lock (sync_dt)
                {
                    baseValue++;
                    val = baseValue;
                }
                return val;
            }
        }



        /// <summary>
        /// Shared coordinator database; null until CreateDistributedTransactionsDb runs and null
        /// again after it is disposed.
        /// </summary>
        private static MelvoNorMTLengine transactionsDb = null;

        public static MelvoNorMTLengine CreateDistributedTransactionsDb(string dbPath)
        {
            // The engine's constructor runs Init, which calls GetFailedTransactionsList while this
            // field still holds its earlier value (null on first use), so building the coordinator
            // database restores nothing from snapshots.
            transactionsDb = new MelvoNorMTLengine(dbPath);
            return transactionsDb;
        }

        /// <summary>
        /// Separate from sync_dt, so disposal and id generation never wait on each other.
        /// </summary>
        static object dispose_lock = new object();

        /// <summary>
        /// Given an engine, disposes the shared database only when that engine is it.
        /// </summary>
        public static void DisposeDistributedTransactionDb(MelvoNorMTLengine engine = null)
        {
            lock (dispose_lock)
            {
                // A null engine means dispose whatever is shared; a different engine returns
                // without touching the shared database.
                if (transactionsDb == null || (engine != null && engine != transactionsDb))
                {
                    return;
                }
                // Let go of the database before disposing it: its own Dispose calls back here.
                MelvoNorMTLengine disposedDb = transactionsDb;
                transactionsDb = null;
                disposedDb.Dispose();
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when no coordinator database exists;
        /// MelvoNorMTLengine.Init checks for null before it counts.
        /// </summary>
        public static List<long> GetFailedTransactionsList()
        {
            if (transactionsDb == null)
            {
                return null;
            }
            using (var tr = transactionsDb.GetTransaction())
            {
                // Each key is the id of a distributed commit whose header was saved and not yet
                // deleted; the byte value is only a marker. ToList builds the list before the
                // transaction is disposed.
                return tr.SelectBackward<long, byte>("@sys_dstTranHeader", eSelectMode.READ).Select(r => r.Key).ToList();
            }
        }

        public static void DeleteFailedTransactionsRecords()
        {
            if (transactionsDb == null)
            {
                return;
            }
            using (var tr = transactionsDb.GetTransaction())
            {
                // Removes every header in one committed transaction, so all recorded failed ids
                // are forgotten at once.
                tr.DeleteAll<long, byte>("@sys_dstTranHeader");
                tr.Commit();
            }
        }

        #region Save and Delete in Transactions Table
        /// <summary>
        /// Each header write and delete runs in its own committed transaction, so the header is
        /// stored before any participant starts. Both helpers assume transactionsDb is not null,
        /// which only CommitDistributedTransactions checks.
        /// </summary>
        private static void SaveTransactionHeader(long transactionId)
        {
            using (var tr = transactionsDb.GetTransaction())
            {
                tr.Insert<long, byte>("@sys_dstTranHeader", transactionId, (byte)1);
                tr.Commit();
            }
        }

        private static void DeleteTransactionHeader(long transactionId)
        {
            using (var tr = transactionsDb.GetTransaction())
            {
                tr.Delete<long, byte>("@sys_dstTranHeader", transactionId);
                tr.Commit();
            }
        }
        #endregion

        public static void CommitDistributedTransactions(params Transaction[] transactions)
        {
            if (transactionsDb == null)
            {
                throw new Exception("MelvoNor.MTL.DistributedTransactionCoordinator.CommitDistributedTransactions: Transaction Db is not supplied!");
            }
            if (transactions == null)
            {
                throw new Exception("MelvoNor.MTL.DistributedTransactionCoordinator.CommitDistributedTransactions: There is no supplied transactions to operate with!");
            }
            // A single transaction needs no coordination: it commits directly, with no id and no
            // header. An empty array goes on: it saves and deletes a header and calls nothing on
            // any transaction.
            if (transactions.Count() == 1)
            {
                transactions[0].Commit();
                return;
            }

            //GET a unique DISTRIBUTED TRANSACTION ID
            var dtranID = DistributedTransactionCoordinator.GetDistributedTransactionId;

            var cfmDone = new List<Transaction>();

            //SAVE DTRAN HEADER
            try
            {
                // The header must exist before any DistributedCommitStart, so a crash between the
                // starts leaves the id for the next Init to find.
                SaveTransactionHeader(dtranID);
            }
            catch (Exception)
            {
                throw new Exception("MelvoNor.MTL.DistributedTransactionCoordinator.CommitDistributedTransactions: Distributed Transaction Header save has failed!");
            }

            foreach (var tran in transactions)
            {
                try
                {
                    tran.TransactionDistributedSupport.DistributedCommitStart(dtranID);
                    // Only transactions whose start succeeded are recorded, so the rollback below
                    // skips the one that failed.
                    cfmDone.Add(tran);
                }
                catch (Exception)
                {
                    // res stays true only if every started transaction rolled back; otherwise the
                    // header is kept so a later Init restores tables from snapshots. Example: with
                    // A, B and C, a failure starting C rolls back A and B, and if B's rollback
                    // throws, the header stays.
                    bool res = true;
                    foreach (var cfmDoneTran in cfmDone)
                    {
                        try
                        {
                            cfmDoneTran.TransactionDistributedSupport.DistributedRollback(dtranID);
                        }
                        catch (Exception)
                        {
                            res = false;
                        }
                    }
                    if (res)
                    {
                        try
                        {
                            DeleteTransactionHeader(dtranID);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Callers get only this message, whichever step failed.
                    throw new Exception("MelvoNor.MTL.DistributedTransactionCoordinator.CommitDistributedTransactions: Commit failed");
                }
            }

            try
            {
                //SAVE DELETE OF THE DTRAN HEADER
                DeleteTransactionHeader(dtranID);
            }
            catch (Exception)
            {
                //Here we know that storages are saved consistent - but we still have the DTRAN header on server
                //On restoration - we will have to be sure that data in storages is OK!
            }

            foreach (var tran in transactions)
            {
                // Runs only after every start has succeeded and the header deletion was attempted,
                // in array order; an exception here propagates and leaves later transactions
                // without their end call.
                tran.TransactionDistributedSupport.DistributedCommitEnd();
            }
        }

    }
}
