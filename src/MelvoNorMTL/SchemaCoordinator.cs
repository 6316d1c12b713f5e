/*
 * Wraps the engine's scheme for the MTL layer: opening, creating and deleting tables by user name,
 * system tables by technical name, snapshots, and scheme statistics. The constructor builds the
 * compactor and RalranorTablesSchema. It then opens or creates
 * "@sys_SystemTablesInRawFiles_Names", reserves the compactor's raw file and initializes the name
 * map, so all of these exist before any other call. Methods that take a user name first translate
 * it through RalranorTablesSchema.GetUsersTableName. Scheme access is serialized by schema_lock,
 * and opening or creating a table also takes the coordinator's _SYNC_COMMIT lock, which is taken
 * inside schema_lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using MelvoNor.Data;

namespace MelvoNor.MTL
{
    /// <summary>
    /// SchemaCoordinator provides methods to work with the tables in a raw MelvoNor scheme 
    /// </summary>
    public class SchemaCoordinator
    {
        /// <summary>
        /// Holds the scheme sizes taken by GetSchemaInfo; all three values start at 0.
        /// </summary>
        public class SchemaInfo
        {
            public SchemaInfo()
            {
                Size = 0;
                SystemSize = 0;
                RawFileLength = 0;
            }
            public ulong Size { get; set; }
            public ulong SystemSize { get; set; }
            public ulong RawFileLength { get; set; }

            public override string ToString()
            {
                return string.Format("MelvoNor.Schema.Info: Size: {0}; SystemSize: {1}; RawFileSize: {2};", this.Size, this.SystemSize, this.RawFileLength);
            }
        }

        /// <summary>
        /// Name of the system table that maps the name of a system component to its raw file
        /// handle.
        /// </summary>
        public const string sys_SystemTablesInRawFiles_stringName = "@sys_SystemTablesInRawFiles_Names";

        private TransactionsCoordinator _transactionsCoordinator = null;

        /// <summary>
        /// Public so that RalranorTablesSchema can reach it through
        /// TransactionsCoordinator.SchemaCoordinator.
        /// </summary>
        public RalranorTablesCompactor RalranorTablesCompacter = null;

        public RalranorTablesSchema RalranorTablesSchema = null;

        /// <summary>
        /// MelvoNorTables tables which save MelvoNorTables native system tables reserved raw file pointers,
        /// which will be opened at the initialization of the engine.
        /// Format: Native System Table Name (string) | Raw File Pointer (ulong)
        /// </summary>
        private XTable<string, ulong> sys_SystemTablesInRawFiles_References = null;

        /// <summary>
        /// The order matters: the compactor must exist before Init_SystemTables assigns its raw
        /// file reference.
        /// </summary>
        public SchemaCoordinator(TransactionsCoordinator transactionsCoordinator)
        {
            _transactionsCoordinator = transactionsCoordinator;
            RalranorTablesCompacter = new RalranorTablesCompactor(_transactionsCoordinator);

            RalranorTablesSchema = new RalranorTablesSchema(_transactionsCoordinator);

            Init_SystemTables();
        }

        /// <summary>
        /// The raw file map is set up before the name map.
        /// </summary>
        private void Init_SystemTables()
        {
            Init_SystemTablesInRawFiles();
            RalranorTablesSchema.Init();
        }

        private void Init_SystemTablesInRawFiles()
        {
            try
            {
                // check if sys_SystemTablesInRawFiles_Names exists in the MelvoNor schema
                // load existing table or create new one
                if (_transactionsCoordinator.StorageEngine.Scheme.Exists(new Locator(sys_SystemTablesInRawFiles_stringName)))
                {
                    sys_SystemTablesInRawFiles_References = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable<string, ulong>(new Locator(sys_SystemTablesInRawFiles_stringName));
                }
                else
                {
                    sys_SystemTablesInRawFiles_References = _transactionsCoordinator.StorageEngine.Scheme.CreateXTable<string, ulong>(new Locator(sys_SystemTablesInRawFiles_stringName));
                    _transactionsCoordinator.StorageEngine.Scheme.Commit();
                }

                ReserveRawFilesForSystemTables();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// On first start, a new raw file is created, and its handle is stored under
        /// "MelvoNorTablesCompacter" and committed. On later starts, the stored handle reopens the
        /// same file, so the compactor keeps its data across restarts.
        /// </summary>
        private void ReserveRawFilesForSystemTables()
        {
            #region ReserveRawFile for MelvoNorTablesCompacter
            
            ulong rawFileRef_MelvoNorTablesCompacter = 0;
            if (!sys_SystemTablesInRawFiles_References.TryGet("MelvoNorTablesCompacter", out rawFileRef_MelvoNorTablesCompacter))
            {
                RalranorTablesCompacter.CompacterRawFileReference = _transactionsCoordinator.StorageEngine.FileSystem.CreateFile();
                sys_SystemTablesInRawFiles_References["MelvoNorTablesCompacter"] = RalranorTablesCompacter.CompacterRawFileReference.Handle;
                sys_SystemTablesInRawFiles_References.Commit();
            }
            else
            {
                RalranorTablesCompacter.CompacterRawFileReference = _transactionsCoordinator.StorageEngine.FileSystem.OpenFile(rawFileRef_MelvoNorTablesCompacter);
            }
            #endregion
        }

        /// <summary>
        /// Get all relevant information about the schema point
        /// </summary>
        /// <returns>SchemaInfo class contains all relevant information about Schema point</returns>
        public SchemaInfo GetSchemaInfo()
        {
            SchemaInfo si = new SchemaInfo();

            // The three values are read under schema_lock, so no other method of this class
            // changes the scheme between the reads.
            lock (schema_lock)
            {
                si.Size = _transactionsCoordinator.StorageEngine.Scheme.Size;
                si.SystemSize = _transactionsCoordinator.StorageEngine.Scheme.SystemSize;
                si.RawFileLength = _transactionsCoordinator.StorageEngine.Scheme.RawFile.Length;
            }

            return si;
        }
        
        private object schema_lock = new object();

        /// <summary>
        /// Opens the table stored for the user name; if OpenXTable returns null, the table is
        /// created and the scheme committed. Either way the caller gets a typed table.
        /// </summary>
        public XTable<T, T1> OpenTable<T, T1>(string tableName)
        {
            XTable<T, T1> xTable = null;

            string dbTablesTableName = RalranorTablesSchema.GetUsersTableName(tableName);

            try
            {
                lock (schema_lock)
                {
                    lock (_transactionsCoordinator._SYNC_COMMIT)
                    {
                        xTable = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable<T, T1>(new Locator(dbTablesTableName));
                    }

                    if (xTable != null)
                    {
                        return xTable;
                    }
                    else
                    {
                        lock (_transactionsCoordinator._SYNC_COMMIT)
                        {
                            xTable = _transactionsCoordinator.StorageEngine.Scheme.CreateXTable<T, T1>(new Locator(dbTablesTableName));
                            _transactionsCoordinator.StorageEngine.Scheme.Commit();
                        }
                        return xTable;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Opens a table by its stored name, with no name translation; returns null when the table
        /// does not exist.
        /// </summary>
        public XTable OpenXTableTechical(string tableName)
        {
            try
            {
                Locator locator = new Locator(tableName);
                XTable tableObject = null;

                lock (schema_lock)
                {
                    if (_transactionsCoordinator.StorageEngine.Scheme.Exists(locator))
                    {
                        lock (_transactionsCoordinator._SYNC_COMMIT)
                        {
                            tableObject = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable(locator);
                        }
                    }

                    return tableObject;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Opens a table by its stored name. If the table is absent, it is created with the given
        /// key and record types and the scheme is committed; for an existing table the types are
        /// not used.
        /// </summary>
        public XTable CreateOrOpenXTableTechical(string tableName, Type keyType, Type recordType)
        {
            try
            {
                Locator locator = new Locator(tableName);
                XTable tableObject = null;

                lock (schema_lock)
                {
                    if (_transactionsCoordinator.StorageEngine.Scheme.Exists(locator))
                    {
                        lock (_transactionsCoordinator._SYNC_COMMIT)
                        {
                            tableObject = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable(locator);
                        }
                    }
                    else
                    {
                        lock (_transactionsCoordinator._SYNC_COMMIT)
                        {
                            tableObject = _transactionsCoordinator.StorageEngine.Scheme.CreateXTable(locator, keyType, recordType);
                            _transactionsCoordinator.StorageEngine.Scheme.Commit();
                        }
                    }

                    return tableObject;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The table is opened before it is deleted, so its raw file handle is still known. With
        /// deleteRawFile, the file is closed and then deleted from the engine's file system. A
        /// missing table leaves the scheme unchanged.
        /// </summary>
        public void DeleteXTableTechnical(string tableName, bool deleteRawFile)
        {
            try
            {
                Locator locator = new Locator(tableName);
                XTable tableObject = null;
                lock (schema_lock)
                {
                    if (_transactionsCoordinator.StorageEngine.Scheme.Exists(locator))
                    {
                        lock (_transactionsCoordinator._SYNC_COMMIT)
                        {
                            tableObject = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable(locator);
                        }
                        _transactionsCoordinator.StorageEngine.Scheme.Delete(locator);
                        _transactionsCoordinator.StorageEngine.Scheme.Commit();

                        if (deleteRawFile)
                        {
                            tableObject.RawFile.Close();
                            _transactionsCoordinator.StorageEngine.FileSystem.DeleteFile(tableObject.RawFile.Handle);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Deletes a given table in transaction model
        /// </summary>
        /// <param name="tableName">MelvoNorTables Table name</param>
        public void DeleteTable(string tableName)
        {
            try
            {
                // The stored name is resolved first, because the name lookup goes through the
                // compactor data that the next call deletes.
                string dbTablesTableName = RalranorTablesSchema.GetUsersTableName(tableName);

                // remove the table info in the schema
                RalranorTablesSchema.DeleteTable(tableName);

                Locator locator = new Locator(dbTablesTableName);
                lock (schema_lock)
                {
                    if (!_transactionsCoordinator.StorageEngine.Scheme.Exists(locator))
                    {
                        return;
                    }

                    _transactionsCoordinator.StorageEngine.Scheme.Delete(locator);
                    _transactionsCoordinator.StorageEngine.Scheme.Commit();
                }

                // TablesCoordinator is told last, by user name, and only when the table existed in
                // the scheme.
                _transactionsCoordinator.TablesCoordinator.DeleteTable(tableName);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void DeleteTableWithRawFile(string tableName, bool deleteAlsoRawFile)
        {
            try
            {
                string dbTablesTableName = RalranorTablesSchema.GetUsersTableName(tableName);

                // remove the table info in the schema
                RalranorTablesSchema.DeleteTable(tableName);

                Locator locator = new Locator(dbTablesTableName);
                // The table is opened before it is deleted, so that its raw file can still be
                // closed and deleted afterwards.
                XTable table = null;

                lock (schema_lock)
                {
                    if (!_transactionsCoordinator.StorageEngine.Scheme.Exists(locator))
                    {
                        return;
                    }

                    lock (_transactionsCoordinator._SYNC_COMMIT)
                    {
                        table = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable(locator);
                    }

                    _transactionsCoordinator.StorageEngine.Scheme.Delete(locator);
                    _transactionsCoordinator.StorageEngine.Scheme.Commit();
                }

                _transactionsCoordinator.TablesCoordinator.DeleteTable(tableName);

                // table is always set when this point is reached, because a missing table returned
                // early.
                if (deleteAlsoRawFile)
                {
                    table.RawFile.Close();
                    _transactionsCoordinator.StorageEngine.FileSystem.DeleteFile(table.RawFile.Handle);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Answers for the stored name that the user name maps to.
        /// </summary>
        public bool IF_TableExists(string tableName)
        {
            try
            {
                string dbTablesTableName = RalranorTablesSchema.GetUsersTableName(tableName);

                lock (schema_lock)
                {
                    return _transactionsCoordinator.StorageEngine.Scheme.Exists(new Locator(dbTablesTableName));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Writes the snapshot's rows, committed, into a table of the locator's name, replacing one
        /// of that name.
        /// </summary>
        public void RegisterSnapshotTable<T, T1>(Locator locator, XTable<T, T1> tableSnapshot)
        {
            lock (schema_lock)
            {
                // Monitor locks are reentrant, so the nested DeleteXTableTechnical can take
                // schema_lock again on this thread.
                DeleteXTableTechnical((string)locator, true);

                lock (_transactionsCoordinator._SYNC_COMMIT)
                {
                    XTable<T, T1> snapshotTable = _transactionsCoordinator.StorageEngine.Scheme.CreateXTable<T, T1>(locator);
                    _transactionsCoordinator.StorageEngine.Scheme.Commit();

                    foreach (Row<T, T1> row in tableSnapshot)
                    {
                        snapshotTable[row.Key] = row.Record;
                    }
                    // Rows are written in the order the snapshot enumerates them and are committed
                    // once, at the end.
                    snapshotTable.Commit();
                }
            }
        }

        /// <summary>
        /// Where the snapshot exists, the table under its stored name gets exactly the snapshot's
        /// rows, committed; then the snapshot is dropped with its raw file, and the table's cached
        /// locators, so that the next transaction opens it afresh.
        /// </summary>
        public void RestoreTableFromSnapshot(string tableNameForRestore, string snapshotName)
        {
            lock (schema_lock)
            {
                XTable snapshotTable = OpenXTableTechical(snapshotName);
                if (snapshotTable == null)
                {
                    return;
                }

                // The target is looked up by its stored name; if it is missing, it is created with
                // the snapshot's key and record types.
                XTable table = CreateOrOpenXTableTechical(RalranorTablesSchema.GetUsersTableName(tableNameForRestore), snapshotTable.KeyType, snapshotTable.RecordType);
                lock (_transactionsCoordinator._SYNC_COMMIT)
                {
                    // Rollback and Clear run before any snapshot row is written, and all rows are
                    // then committed together by the single Commit.
                    table.Rollback();
                    table.Clear();
                    foreach (Row<object, object> row in snapshotTable.Forward())
                    {
                        table[row.Key] = row.Record;
                    }
                    table.Commit();
                }

                DeleteXTableTechnical(snapshotName, true);
            }

            _transactionsCoordinator.TablesCoordinator.DeleteTable(tableNameForRestore);
        }

        /// <summary>
        /// Get the list of all existing tables in the MelvoNor schema. The list contains all table names.
        /// </summary>
        /// <returns>The list of all existing tables in the MelvoNor schema. The list contains all table names.</returns>
        public List<string> GetAllTablesNames()
        {
            try
            {
                List<string> tablesNamesList = new List<string>();
                lock (schema_lock)
                {
                    // Each name is the first item of a scheme locator, mapped back through
                    // GetOriginalUserTableNameFromSchema; no filter is applied, so system tables
                    // appear in the list as well.
                    tablesNamesList = _transactionsCoordinator.StorageEngine.Scheme.Forward().Select(r => RalranorTablesSchema.GetOriginalUserTableNameFromSchema(r.Key.Items[0])).ToList();
                }

                return tablesNamesList;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Uses the name as given, with no user-name translation. Returns the key type name and the
        /// record type name, or an empty list when the table does not exist; the opened table is
        /// closed again.
        /// </summary>
        public List<string> GetTableDefinition(string tableName)
        {
            List<string> result = new List<string>();

            lock (schema_lock)
            {
                Locator l = new Locator(tableName);

                if (_transactionsCoordinator.StorageEngine.Scheme.Exists(l))
                {
                    XTable t = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable(l);
                    
                    result.Add(t.KeyType.ToString());
                    result.Add(t.RecordType.ToString());

                    t.Close();
                }
            }

            return result;
        }
    }
}
