/*
 * Tracks which transaction threads have started read locators on which tables, and when each
 * thread first did so on each table. Two maps share one ReaderWriterLockSlim. tablesReadLocks maps
 * a table name to a per-table record of thread ids and start ticks. threadReadTables maps a thread
 * id to the tables it has read, so TransactionIsFinished can find every table to clean up.
 * ReadLocatorStarted registers a thread on a table, and TransactionIsFinished unregisters it
 * everywhere and has each table drop that thread's locators. IfTableHasOpenReadLocatorsTill asks
 * whether any locator on a table began at or before a given time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelvoNor.MTL
{
    public class ReadLocatorsHandler
    {
        #region TransactionReadLocatorsActivity
        /// <summary>
        /// Per-table map from thread id to the tick count of that thread's first read locator on
        /// the table. It has its own lock, so it can be changed while the outer lock is held only
        /// for reading.
        /// </summary>
        private class TransactionReadLocatorsActivity
        {
            private Dictionary<int, long> transactionsLastActivity = new Dictionary<int, long>();
            private ReaderWriterLockSlim _sync = new ReaderWriterLockSlim();

            public void Add(int transactionThreadId)
            {
                // Ticks are read before the lock is taken, so the recorded time is when the call
                // began, not when the lock was acquired.
                long ticks = DateTime.Now.Ticks;

                _sync.EnterWriteLock();
                try
                {
                        // A thread already present keeps its original tick count, so repeated
                        // calls never move its start time forward.
                        if (!transactionsLastActivity.ContainsKey(transactionThreadId))
                        {
                            transactionsLastActivity.Add(transactionThreadId, ticks);
                        }
                }
                catch (Exception exc)
                {
                    throw exc;
                }
                finally
                {
                    _sync.ExitWriteLock();
                }
            }

            public bool ContainsThreads()
            {
                _sync.EnterReadLock();
                try
                {
                    return transactionsLastActivity.Count() > 0;
                }
                catch (Exception exc)
                {
                    throw exc;
                }
                finally
                {
                    _sync.ExitReadLock();
                }
            }

            /// <summary>
            /// Returns true only when the thread was present; removing an unknown thread changes
            /// nothing.
            /// </summary>
            public bool Remove(int transactionThreadId)
            {
                bool ret = false;

                _sync.EnterWriteLock();
                try
                {
                    if (transactionsLastActivity.ContainsKey(transactionThreadId))
                    {
                        ret = true;

                        transactionsLastActivity.Remove(transactionThreadId);
                    }
                }
                catch (Exception exc)
                {
                    throw exc;
                }
                finally
                {
                    _sync.ExitWriteLock();
                }

                return ret;
            }

            /// <summary>
            /// Returns true as soon as any thread's start tick is at or before dt. For example,
            /// with threads started at ticks 100 and 300 and dt at tick 200, the thread at 100
            /// matches and the result is true; with dt at 50 the result is false. An empty record
            /// returns false.
            /// </summary>
            public bool IfThereAreOpenReadLocatorsTillSpecifiedDateTime(DateTime dt)
            {
                _sync.EnterReadLock();

                bool ret = false;

                try
                {
                    long dtTicks = dt.Ticks;

                    foreach (var val in transactionsLastActivity)
                    {
                        if (val.Value <= dtTicks)
                        {
                            ret = true; 
                            break;
                        }
                    }
                }
                catch (Exception exc)
                {
                    throw exc;
                }
                finally
                {
                    _sync.ExitReadLock();
                }

                return ret;
            }
        }
        #endregion

        #region

        private TransactionsCoordinator _transactionCoordinator = null;

        Dictionary<string, TransactionReadLocatorsActivity> tablesReadLocks = new Dictionary<string, TransactionReadLocatorsActivity>();//za ReadLocators
        private ReaderWriterLockSlim _sync_tablesReadLocks = new ReaderWriterLockSlim();

        Dictionary<int, List<string>> threadReadTables = new Dictionary<int, List<string>>();//za ReadLocators
        
        #endregion

        public ReadLocatorsHandler(TransactionsCoordinator transactionCoordinator)
        {
            _transactionCoordinator = transactionCoordinator;
        }

        //ReadLocator
        public void ReadLocatorStarted(string tableName, int transactionThreadId)
        {
            TransactionReadLocatorsActivity trla = null;

            // The upgradeable lock lets the method check both maps and take the write lock only
            // when a new key must be inserted. Only one thread can hold it at a time, so the check
            // and the insert cannot interleave with another ReadLocatorStarted call.
            _sync_tablesReadLocks.EnterUpgradeableReadLock();
            try
            {
                if (!threadReadTables.ContainsKey(transactionThreadId))
                {
                    _sync_tablesReadLocks.EnterWriteLock();
                    try
                    {
                        threadReadTables.Add(transactionThreadId, new List<string>() { tableName});
                    }
                    catch (Exception exc)
                    {
                        throw exc;
                    }
                    finally
                    {
                        _sync_tablesReadLocks.ExitWriteLock();
                    }
                }
                else
                {
                    // A table name is added to an existing thread's list only once, under the
                    // upgradeable lock alone.
                    if (!threadReadTables[transactionThreadId].Contains(tableName))
                    {
                        threadReadTables[transactionThreadId].Add(tableName);
                    }
                }

                // A new table gets a fresh activity record that already holds this thread. The
                // early return skips the Add at the end of the method.
                if (!tablesReadLocks.ContainsKey(tableName))
                {
                    _sync_tablesReadLocks.EnterWriteLock();
                    try
                    {
                        trla = new TransactionReadLocatorsActivity();
                        trla.Add(transactionThreadId);

                        tablesReadLocks.Add(tableName, trla);
                    }
                    catch (Exception exc)
                    {
                        throw exc;
                    }
                    finally
                    {
                        _sync_tablesReadLocks.ExitWriteLock();
                    }
                    return;
                }

                // For an existing table, the per-table record's own lock protects this add, and a
                // repeat call for the same thread keeps its first tick.
                tablesReadLocks[tableName].Add(transactionThreadId);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                _sync_tablesReadLocks.ExitUpgradeableReadLock();
            }
        }

        //ReadLocator
        public void TransactionIsFinished(int transactionThreadId)
        {
            IReadLocator xtbl = null;

            // The whole cleanup runs under the write lock, so no locator can be registered or
            // queried while it is half done.
            _sync_tablesReadLocks.EnterWriteLock();
            try
            {
                if (threadReadTables.ContainsKey(transactionThreadId))
                {
                    foreach (var tablename in threadReadTables[transactionThreadId])
                    {
                        // Every table in this thread's list was put into tablesReadLocks by
                        // ReadLocatorStarted. An entry is removed only once its record is empty,
                        // so it is still present here while this thread is in it.
                        tablesReadLocks[tablename].Remove(transactionThreadId);
                        // A table with no threads left is dropped, and
                        // IfTableHasOpenReadLocatorsTill then reports false for it.
                        if (!tablesReadLocks[tablename].ContainsThreads())
                        {
                            tablesReadLocks.Remove(tablename);
                        }

                        // The table itself is told to release this thread's locators; a null
                        // result from the lookup is skipped.
                        xtbl = _transactionCoordinator.TablesCoordinator.GetTableAsIReadLocator(tablename);
                        if (xtbl != null)
                        {
                            xtbl.RemoveReadLocatorsForTheThread(transactionThreadId);
                        }
                    }

                    // The thread's entry is removed last, so a later ReadLocatorStarted with the
                    // same thread id starts a fresh list.
                    threadReadTables.Remove(transactionThreadId);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                _sync_tablesReadLocks.ExitWriteLock();
            }
        }

        public bool IfTableHasOpenReadLocatorsTill(string tableName, DateTime dt)
        {
            _sync_tablesReadLocks.EnterReadLock();
            try
            {
                // A table with no registered readers has no open locators.
                if (!tablesReadLocks.ContainsKey(tableName))
                {
                    return false;
                }

                return tablesReadLocks[tableName].IfThereAreOpenReadLocatorsTillSpecifiedDateTime(dt);
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                _sync_tablesReadLocks.ExitReadLock();
            }
        }
    }
}
