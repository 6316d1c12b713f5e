/*
 * Keeps user tables compact by copying each queued table's rows into a twin table and switching to
 * it, recording progress in a raw compactor file so a restart can finish or undo an interrupted
 * run. That file starts with a header at offset 0, which names the table being compacted and says
 * whether a run is in progress. One fixed-size state record per table follows, at the position
 * NewTableCreatedInSchema hands out. CompactTable queues a schema and starts one background
 * worker, and CompactOneTable handles one table per pass and schedules the next pass through
 * finishTable. Each state record says which of the table's two names is active, the original or
 * "@sys_etn_<name>/1", and steps through STOP, DESTINATION_TABLE_IS_CREATED, DATA_IS_COPIED and
 * SOURCE_TABLE_IS_DELETED, which RestoreCompactingState reads back after a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoNor.MTL;
using MelvoNor.Data;
using MelvoNor.Files;
using MelvoNor.MTL.Utils.Async;
using System.Threading;
using MelvoNor.MTL.Utils;

namespace MelvoNor.MTL
{
    /// <summary>
    /// CompacterRawFileReference must be assigned before any method that reads or writes a header
    /// or state record, and every such access in this class goes through _sync.
    /// </summary>
    public class RalranorTablesCompactor
    {
        #region Constants

        public static int _MIN_QUANTITY_FOR_COMPACTION_START = 100;
        
        /// <summary>
        /// Minimum age in minutes of a table's LastCompactionWasMade before CompactOneTable
        /// compacts it again; with 240, a table compacted at 10:00 UTC is skipped until 14:00 UTC.
        /// </summary>
        public static int COMPACTION_DIFF_BETWEEN_COMPACTS_IN_MINUTES = 240;
        
        #endregion

        #region Private fields

        private TransactionsCoordinator _transactionsCoordinator;
        /// <summary>
        /// Reader-writer lock around each read and write of CompacterRawFileReference in this
        /// class, so a state or header record is not read while another thread here is writing it.
        /// </summary>
        private ReaderWriterLockSlim _sync = new ReaderWriterLockSlim();
        /// <summary>
        /// Guards CompactorIsActive, which is true while a worker chain started by CompactTable
        /// runs, so only one chain is started at a time.
        /// </summary>
        private object lock_CompactorIsActive = new object();
        private object lock_queueTablesToBeCompacted = new object();
        /// <summary>
        /// Pending tables, kept free of duplicates on enqueue with the schema comparer and guarded
        /// by lock_queueTablesToBeCompacted.
        /// </summary>
        private Queue<UserTableSchema> queueTablesToBeCompacted = new Queue<UserTableSchema>();
        private bool CompactorIsActive = false;
        /// <summary>
        /// Counts tables actually compacted in the current worker chain, meaning those that passed
        /// the age and waste checks; finishTable stops the chain once it exceeds 10.
        /// </summary>
        private int sequentialCallsQuantity = 0;
        public static bool COMPACTOR_IS_ACTIVATED = true;

        #endregion

        #region Public fields

        /// <summary>
        /// Optional static callback that receives each TableCompactingResult; it is invoked
        /// asynchronously, so CompactOneTable does not wait for it.
        /// </summary>
        public static Action<TableCompactingResult> TablesCompactingResultCollector = null;

        /// <summary>
        /// File holding the compactor header at offset 0 and the per-table state records after it.
        /// </summary>
        public RawFile CompacterRawFileReference;

        #endregion

        public void TablesCompactingResultHasArrived(TableCompactingResult tcs)
        {
            if (TablesCompactingResultCollector != null)
            {
                TablesCompactingResultCollector.DoAsync(tcs); 
            }
        }

        public RalranorTablesCompactor(TransactionsCoordinator transactionsCoordinator)
        {
            _transactionsCoordinator = transactionsCoordinator;
        }

        public string GetUsersTableName(string originalUserTableName, ulong pos)
        {
            try
            {
                TableCompactingState tcs = ReadCompactingState(pos);

                if (tcs.ActiveTable == 1) //Table1 - compacted table
                    return "@sys_etn_" + originalUserTableName + "/1";
                else
                    return originalUserTableName;
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        /// <summary>
        /// Allocates a state record for a new table at the current end of the compactor file and
        /// returns its position, which the other methods take as pos.
        /// </summary>
        public ulong NewTableCreatedInSchema()
        {
            try
            {
                //Положение в файле компактора, используется для последующей работы
                ulong posInCompactor = CompacterRawFileReference.Length;
                // An empty file gets its header first, so the first record lands right after it:
                // with a header size H, the first table's record sits at H and the next at H plus
                // the state size.
                if (posInCompactor == 0)
                {
                    posInCompactor = (ulong)TablesCompactorHeader._CompactorHeaderSize;
                    WriteCompactorHeader(false, posInCompactor, string.Empty);
                }

                WriteCompactingState(posInCompactor, new TableCompactingState());

                return posInCompactor;
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        /// <summary>
        /// Overwrites the table's record with a fresh state whose ActiveTable is 0; the slot stays
        /// in the file, and NewTableCreatedInSchema does not reuse it because it always appends.
        /// </summary>
        public void DeleteTable(ulong pos)
        {
            WriteCompactingState(pos, new TableCompactingState() { ActiveTable = 0 });
        }

        /// <summary>
        /// Reads one fixed-size record under the read lock; parsing happens after the lock is
        /// released, since only the local buffer is touched then.
        /// </summary>
        private TableCompactingState ReadCompactingState(ulong pos)
        {
            byte[] buff = new byte[TableCompactingState._CompactingStateSize];

            _sync.EnterReadLock();
            try
            {
                //Read from
                CompacterRawFileReference.Read(pos, buff, 0, TableCompactingState._CompactingStateSize);
            }
            catch (Exception ex)
            {
                throw (ex);
            }
            finally
            {
                _sync.ExitReadLock();
            }

            return TableCompactingState.GetTableCompactingStateFromByteArray(buff);
        }

        /// <summary>
        /// Writes and flushes the record under the write lock, so the new state is pushed to the
        /// file before a compaction goes on to its next step.
        /// </summary>
        private void WriteCompactingState(ulong pos, TableCompactingState tcs)
        {
            _sync.EnterWriteLock();
            try
            {
                var buff = TableCompactingState.GetStateAsByteArray(tcs);

                CompacterRawFileReference.Write(pos, buff, 0, buff.Length);

                CompacterRawFileReference.Flush();
            }
            catch (Exception ex)
            {
                throw (ex);
            }
            finally
            {
                _sync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Rewrites the single header at offset 0; started=true marks pos and originalUserTableName
        /// as the compaction in progress.
        /// </summary>
        private void WriteCompactorHeader(bool started, ulong pos, string originalUserTableName)
        {
            _sync.EnterWriteLock();
            try
            {
                var buff = TablesCompactorHeader.GetCompactorHeaderAsByteArray(new TablesCompactorHeader() 
                                                                   { 
                                                                        CompactionIsStarted = started,
                                                                        PositionOfCompactionElement = pos,
                                                                        OriginalUserTableName = originalUserTableName}
                                                                   ); 

                CompacterRawFileReference.Write(0, buff, 0, buff.Length);

                CompacterRawFileReference.Flush();
            }
            catch (Exception ex)
            {
                throw (ex);
            }
            finally
            {
                _sync.ExitWriteLock();
            }
        }

        private TablesCompactorHeader ReadCompactorHeader()
        {
            byte[] buff = new byte[TablesCompactorHeader._CompactorHeaderSize];

            _sync.EnterReadLock();
            try
            {
                // An empty file has no header yet, so it is reported as no compaction started
                // instead of being read.
                if (CompacterRawFileReference.Length == 0)
                    return new TablesCompactorHeader() { CompactionIsStarted = false };

                //Read from
                CompacterRawFileReference.Read(0, buff, 0, TablesCompactorHeader._CompactorHeaderSize);
            }
            catch (Exception ex)
            {
                throw (ex);
            }
            finally
            {
                _sync.ExitReadLock();
            }

            return TablesCompactorHeader.GetCompactorHeaderFromByteArray(buff);
        }

        /// <summary>
        /// Queues a table for compaction and, if no worker is running, starts one on another
        /// thread. A table already in the queue is not queued twice, but the call still makes sure
        /// a worker runs.
        /// </summary>
        public void CompactTable(UserTableSchema userTableSchema)
        {
            bool thereIsTableToCompact = false;
            lock (lock_queueTablesToBeCompacted)
            {
                if (!queueTablesToBeCompacted.Contains(
                    userTableSchema, _transactionsCoordinator.SchemaCoordinator.RalranorTablesSchema.UserTableSchemaComparer))
                    queueTablesToBeCompacted.Enqueue(userTableSchema);

                thereIsTableToCompact = true;
            }

            if (thereIsTableToCompact)
            {
                lock (lock_CompactorIsActive)
                {
                    // Checking and setting the flag inside one lock keeps two callers from
                    // starting two workers.
                    if (!CompactorIsActive)
                    {
                        CompactorIsActive = true;

                        Action compactOneTable = () =>
                        {
                            CompactOneTable();
                        };

                        compactOneTable.DoAsync();
                    }
                }
            }
        }

        private void CompactOneTable()
        {
            TableCompactingResult tcr = new TableCompactingResult(); 
            // Ends each pass after a table has been dequeued: it reports the result, then either
            // stops the chain once sequentialCallsQuantity reaches 11 or queues the next pass.
            // Tables still queued when the chain stops wait until a later CompactTable call starts
            // a new worker.
            Action<TableCompactingResult> finishTable = (tcresult) =>
            {
                TablesCompactingResultHasArrived(tcresult);
                if (sequentialCallsQuantity > 10)
                {
                    sequentialCallsQuantity = 0;
                    lock (lock_CompactorIsActive)
                    {
                        CompactorIsActive = false;
                        return;
                    }
                }

                //Если очередь не пустая обрабатываем очередную таблицу
                // The next table runs on a new thread, so that this one unwinds and lets go of its
                // transaction.
                ((Action)CompactOneTable).DoAsync();
                return;
            };


            UserTableSchema userTableSchema = null; 
            string userTableName = string.Empty;
            ulong compactedInfoPointer = 0;
            lock (lock_queueTablesToBeCompacted)
            {
                // An empty queue ends the chain and resets the counter, which lets the next
                // CompactTable start a new worker.
                if (queueTablesToBeCompacted.Count() > 0)
                {
                    userTableSchema = queueTablesToBeCompacted.Dequeue();
                    userTableName = userTableSchema.TableName;
                    compactedInfoPointer = userTableSchema.CompactedInfoPointer;
                }
                else
                {
                    tcr.RealTableName = userTableName;

                    lock (lock_CompactorIsActive)
                    {
                        sequentialCallsQuantity = 0;
                        CompactorIsActive = false;
                    }
                    return; 
                }    
            }

            try
            {
                TableCompactingState tcStateBefore = ReadCompactingState(compactedInfoPointer);

                // Tables compacted less than COMPACTION_DIFF_BETWEEN_COMPACTS_IN_MINUTES ago are
                // skipped: with 240, a table compacted 100 minutes ago gives 100 < 240 and is left
                // as is.
                if (DateTime.UtcNow.Subtract(tcStateBefore.LastCompactionWasMade).TotalMinutes <
                    COMPACTION_DIFF_BETWEEN_COMPACTS_IN_MINUTES)
                {
                    finishTable(tcr);
                    return;
                }

                string tableNameTable0 = string.Empty, tableNameTable1 = string.Empty;

                XTable xTable = null;
                Locator loc0 = null;
                XTable xTableDestination = null;
                Locator loc1 = null;

                int futureActiveTable = 0;
                // loc0 names the source and loc1 the destination. With ActiveTable 0, data moves
                // from userTableName to "@sys_etn_<name>/1" and the future active table is 1; with
                // ActiveTable 1 the two names swap roles and the future active table is 0.
                if (tcStateBefore.ActiveTable == 1)
                {
                    tableNameTable1 = userTableName;
                    tableNameTable0 = "@sys_etn_" + userTableName + "/1";
                    futureActiveTable = 0;
                }
                else
                {
                    tableNameTable0 = userTableName;
                    tableNameTable1 = "@sys_etn_" + userTableName + "/1";
                    futureActiveTable = 1;
                }

                loc0 = new Locator(tableNameTable0);
                loc1 = new Locator(tableNameTable1);

                // The table is first looked up for reading only, to take its sizes for the waste
                // check; if no table is found, the pass ends without compacting.
                IReadLocator rl = _transactionsCoordinator.TablesCoordinator.GetTableAsIReadLocator(userTableName);
                if (rl != null)
                    xTable = rl.XTable;
                if (xTable == null)
                {
                    tcr.RealTableName = userTableName;

                    finishTable(tcr);
                    return;
                }

                tcr.RealTableName = userTableName;
                tcr.RFS_Before = xTable.RawFile.Length;
                tcr.TS_Before = xTable.Size;
                tcr.RecordsCount = xTable.Count;

                // Read locators held by this thread are dropped before the transaction below
                // registers the table for writing.
                rl.RemoveReadLocatorsForTheThread(Thread.CurrentThread.ManagedThreadId);
                // Compacts only when the before-figures pass the wasted-to-size strategy with a
                // threshold of 20; otherwise the pass ends without setting Compacted.
                if (!tcr.If_To_Compact_ByExccedingPercentage(
                        TableCompactingResult.CompactingStartegies.Compact_When_WastedToTableSize_ExceedsPercentage,
                        20))
                {
                    finishTable(tcr);
                    return;
                }

                // Incremented only for tables that go on to be compacted, so skipped tables do not
                // end the chain early.
                sequentialCallsQuantity++;

                //Оборачиваем операции по изменению данных таблицы в транзакцию т.к. 
                //никто кроме компакера не должен все это время иметь доступ к таблице
                //по этому сразу устанавливаем WriteLocator для указанной таблицы
                using (Transaction compactorTransaction = _transactionsCoordinator.GetTransaction())
                {
                    // Registering the table for writing keeps other transactions off it while rows
                    // are copied and names are switched.
                    compactorTransaction.RegisterWriteOrSynchroReadTables(new string[] { userTableName });

                    tcStateBefore.CompactingState = TableCompactingState.eState.STOP;

                    // STOP is saved and the header marks this table as in progress before anything
                    // else changes on disk, so a restart at this point only clears the header.
                    WriteCompactingState(compactedInfoPointer, tcStateBefore);
                    WriteCompactorHeader(true, compactedInfoPointer, userTableName);

                    XTable xTableWrite = xTable;
                    // Sizes are taken again through the write locator, so the result reflects the
                    // table as seen under the write registration.
                    IWriteLocator wl = _transactionsCoordinator.TablesCoordinator.GetTableAsIWriteLocator(userTableName);
                    if (wl != null)
                        xTableWrite = wl.XTable;
                    if (xTableWrite == null)
                    {
                        finishTable(tcr);
                        return;
                    }

                    tcr.RealTableName = userTableName;
                    tcr.RFS_Before = xTableWrite.RawFile.Length;
                    tcr.TS_Before = xTableWrite.Size;
                    tcr.RecordsCount = xTableWrite.Count;

                    // The destination is made afresh under the loc1 name with the source's key and
                    // record types; what an earlier failed compaction left there is dropped first.
                    _transactionsCoordinator.SchemaCoordinator.DeleteXTableTechnical((string)loc1, true);
                    xTableDestination = _transactionsCoordinator.SchemaCoordinator.CreateOrOpenXTableTechical(
                                                                                    (string)loc1,
                                                                                    xTableWrite.KeyType,
                                                                                    xTableWrite.RecordType);
                    if (xTableDestination == null)
                    {
                        finishTable(tcr);
                        return;
                    }

                    xTableDestination.BlockCapacity = 1;
                    xTableDestination.CacheCapacity = 1;

                    ITableProperties tableProps = _transactionsCoordinator.TablesCoordinator.GetTableProperties(userTableName);
                    // Key map and record persister come from the registered table properties when
                    // set, otherwise from the source table, so the copy uses the same ones as the
                    // data it receives.
                    if (tableProps != null && tableProps.KeyMap != null)
                        xTableDestination.KeyMap = tableProps.KeyMap;
                    else
                        xTableDestination.KeyMap = xTableWrite.KeyMap;
                    if (tableProps != null && tableProps.RecordPersist != null)
                        xTableDestination.RecordPersist = tableProps.RecordPersist;
                    else
                        xTableDestination.RecordPersist = xTableWrite.RecordPersist;

                    // Each raw file handle goes into the slot that matches its role after the
                    // switch: the slot of the future active table gets the destination's handle.
                    if (futureActiveTable == 0)
                    {
                        tcStateBefore.Table0handle = xTableDestination.RawFile.Handle;
                        tcStateBefore.Table1handle = xTableWrite.RawFile.Handle;
                    }
                    else
                    {
                        tcStateBefore.Table1handle = xTableDestination.RawFile.Handle;
                        tcStateBefore.Table0handle = xTableWrite.RawFile.Handle;
                    }

                    // From here a restart deletes the destination, because ActiveTable has not
                    // been switched yet.
                    tcStateBefore.CompactingState = TableCompactingState.eState.DESTINATION_TABLE_IS_CREATED;
                    WriteCompactingState(compactedInfoPointer, tcStateBefore);

                    try
                    {
                        // Each row the source enumerates is written into the new destination. A
                        // failure records the exception and ends the pass with the state left at
                        // DESTINATION_TABLE_IS_CREATED and the header still marked as started.
                        foreach (MelvoNor.Data.Row<object, object> row in xTableWrite.Forward())
                        {
                            xTableDestination[row.Key] = row.Record;
                        }

                        xTableDestination.Commit();
                    }
                    catch (Exception ex)
                    {
                        tcr.CompacterException = ex;
                        finishTable(tcr);
                        return;
                    }

                    tcr.RFS_After = xTableDestination.RawFile.Length;
                    tcr.TS_After = xTableDestination.Size;
                    tcr.Compacted = true;

                    // ActiveTable * (-1) + 1 turns 0 into 1 and 1 into 0. Saving it with
                    // DATA_IS_COPIED and the current time tells a restart to delete the source
                    // instead, and starts the 240-minute wait.
                    tcStateBefore.ActiveTable = tcStateBefore.ActiveTable * (-1) + 1;
                    tcStateBefore.CompactingState = TableCompactingState.eState.DATA_IS_COPIED;
                    tcStateBefore.LastCompactionWasMade = DateTime.UtcNow;
                    WriteCompactingState(compactedInfoPointer, tcStateBefore);

                    // The registered table is dropped, and the loop polls once a second while read
                    // locators opened up to the drop time are still open on it, so the source is
                    // not deleted under a reader.
                    DateTime dropTime = _transactionsCoordinator.TablesCoordinator.DeleteTable(userTableName);
                    while (_transactionsCoordinator.ReadLocatorsHandler.IfTableHasOpenReadLocatorsTill(userTableName, dropTime))
                    {
                        Thread.Sleep(1000);
                    }
                }

                // The source is deleted after the transaction is disposed. The header is then
                // cleared while keeping the same position, which RestoreCompactingState treats as
                // nothing to do.
                _transactionsCoordinator.SchemaCoordinator.DeleteXTableTechnical(tableNameTable0, true);
                tcStateBefore.CompactingState = TableCompactingState.eState.SOURCE_TABLE_IS_DELETED;
                WriteCompactingState(compactedInfoPointer, tcStateBefore);

                WriteCompactorHeader(false, compactedInfoPointer, userTableName);
            }
            catch (Exception ex)
            {
                // Any other failure is reported through the same finishTable, so the chain still
                // goes on to the next pass.
                tcr.CompacterException = ex;
                finishTable(tcr);
                return;
            }

            finishTable(tcr);
            return;
        }

        /// <summary>
        /// Settles a compaction cut off by a restart, going by the header and the state record it
        /// points to. Each of the four named states ends by clearing the header with position 0.
        /// </summary>
        public void RestoreCompactingState()
        {
            try
            {
                TablesCompactorHeader tch = ReadCompactorHeader();
                if (!tch.CompactionIsStarted)
                    return; // в этом случае ничего не делаем

                var tableNameFile = string.Empty;
                TableCompactingState rsTableCompactingState = ReadCompactingState(tch.PositionOfCompactionElement);

                switch (rsTableCompactingState.CompactingState)
                {
                    case TableCompactingState.eState.STOP:
                        //рестартили - т.е. не было сделано ничего -> чистим позицию в компакторе
                        WriteCompactorHeader(false, 0, tch.OriginalUserTableName);

                        break;
                    // ActiveTable still holds the value from before the switch, so this name is
                    // the destination, picked by the same rule as loc1 in CompactOneTable.
                    // Deleting it leaves the source as the live table.
                    case TableCompactingState.eState.DESTINATION_TABLE_IS_CREATED:
                        //рестартили уже можно было скопировать -> удаляем созданную таблицу -> чистим позицию в компакторе
                        if (rsTableCompactingState.ActiveTable == 1)
                            tableNameFile = tch.OriginalUserTableName;
                        else
                            tableNameFile = "@sys_etn_" + tch.OriginalUserTableName + "/1";

                        _transactionsCoordinator.SchemaCoordinator.DeleteXTableTechnical(tableNameFile, true);

                        WriteCompactorHeader(false, 0, tch.OriginalUserTableName);

                        break;
                    // ActiveTable has already been switched, so the same name rule now picks the
                    // old source: after a switch from 0 to 1 that is the original name, and it is
                    // deleted.
                    case TableCompactingState.eState.DATA_IS_COPIED:
                        //удаляем таблицу-источник
                        if (rsTableCompactingState.ActiveTable == 1)
                            tableNameFile = tch.OriginalUserTableName;
                        else
                            tableNameFile = "@sys_etn_" + tch.OriginalUserTableName + "/1";

                        _transactionsCoordinator.SchemaCoordinator.DeleteXTableTechnical(tableNameFile, true);

                        WriteCompactorHeader(false, 0, tch.OriginalUserTableName);

                        break;
                    // All file work had finished, and only the header was left to clear.
                    case TableCompactingState.eState.SOURCE_TABLE_IS_DELETED:
                        WriteCompactorHeader(false, 0, tch.OriginalUserTableName);

                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }
    }    
}
