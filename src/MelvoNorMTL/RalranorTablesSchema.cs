/*
 * Keeps a system table, "@sys_ralranor_tables_schemes", that maps each original user table name to
 * an XML-serialized UserTableSchema holding a compactor pointer. Init must run first, to open or
 * create that table. The other methods read or write the table under table_lock and pass the
 * pointer to the coordinator's RalranorTablesCompacter, which resolves the stored table name,
 * deletes the table's data or compacts it. A name without an entry resolves to itself.
 * CompactTable adds an entry the first time a table is compacted while the compactor is activated.
 */
using System;
using System.Collections.Generic;

using MelvoNor.Data;
using MelvoNor.MTL.Utils.Serialization;

namespace MelvoNor.MTL
{
    /// <summary>
    /// MelvoNorTables schema keep user tables relation to the MelvoNorTables compactor info pointer in MelvoNor native schema
    /// </summary>
    public class RalranorTablesSchema
    {
        /// <summary>
        /// Equality and the hash both use TableName.
        /// </summary>
        public class CompareUserTableSchema : IEqualityComparer<UserTableSchema>
        {
            /// <summary>
            /// Two schemas with the same TableName are equal whatever their other fields hold;
            /// string Equals compares ordinally and is case-sensitive.
            /// </summary>
            public bool Equals(UserTableSchema x, UserTableSchema y)
            {
            	return x.TableName.Equals(y.TableName);
            }

            public int GetHashCode(UserTableSchema obj)
            {
            	return obj.TableName.GetHashCode();
            }
        }
        
        private TransactionsCoordinator _transactionsCoordinator = null;

        public CompareUserTableSchema UserTableSchemaComparer = new CompareUserTableSchema();

        // system tables of MelvoNorTables in MelvoNor schema
        private XTable<string, string> sys_ralranor_tables_schemes = null;

        // MelvoNorTables names of the sys tables
        private string sys_ralranor_tables_schemes_stringName = "@sys_ralranor_tables_schemes";

        public RalranorTablesSchema(TransactionsCoordinator transactionsCoordinator)
        {
            _transactionsCoordinator = transactionsCoordinator;
        }

        /// <summary>
        /// Both branches set the same ascending StringKeyMap on the table; the create branch also
        /// commits the scheme so that the new table persists.
        /// </summary>
        public void Init() 
        {
            try
            {
                // check if table sys_ralranor_tables_schemes_stringName exists in the MelvoNor schema
                // load existing table or create new one
                if (_transactionsCoordinator.StorageEngine.Scheme.Exists(new Locator(sys_ralranor_tables_schemes_stringName)))
                {
                    sys_ralranor_tables_schemes = _transactionsCoordinator.StorageEngine.Scheme.OpenXTable<string, string>(new Locator(sys_ralranor_tables_schemes_stringName));
                    sys_ralranor_tables_schemes.KeyMap = new StringKeyMap(150, SortOrderMap.Ascending);
                }
                else
                {
                    sys_ralranor_tables_schemes = _transactionsCoordinator.StorageEngine.Scheme.CreateXTable<string, string>(new Locator(sys_ralranor_tables_schemes_stringName));
                    sys_ralranor_tables_schemes.KeyMap = new StringKeyMap(150, SortOrderMap.Ascending);
                    _transactionsCoordinator.StorageEngine.Scheme.Commit();
                }
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        public string GetOriginalUserTableNameFromSchema(string schemaTableName)
        {
            if (schemaTableName.StartsWith("@sys_etn_"))
            {
                return schemaTableName.Substring(9, schemaTableName.Length - 9 - 2);
            }

            return schemaTableName;
        }

        /// <summary>
        /// Returns the name under which the table is stored. When an entry exists, the compactor
        /// resolves the name from the entry's pointer; otherwise the original name is used as it
        /// is.
        /// </summary>
        public string GetUsersTableName(string originalUserTableName)
        {
            string UserTableSchemaAsString = string.Empty;
            UserTableSchema userTableSchemaItem = null;
            lock (table_lock)
            {
                try
                {
                    if (sys_ralranor_tables_schemes.TryGet(originalUserTableName, out UserTableSchemaAsString))
                    {
                        userTableSchemaItem = UserTableSchemaAsString.DeserializeXml<UserTableSchema>();
                        return _transactionsCoordinator.SchemaCoordinator.RalranorTablesCompacter.GetUsersTableName(originalUserTableName, userTableSchemaItem.CompactedInfoPointer);
                    }
                    else
                    {
                        return originalUserTableName;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// When an entry exists, the compactor deletes the data at the stored pointer; when there
        /// is no entry, nothing happens.
        /// </summary>
        public void DeleteTable(string originalUserTableName)
        {
            string UserTableSchemaAsString = string.Empty;
            UserTableSchema userTableSchemaItem = null;
            lock (table_lock)
            {
                try
                {
                    if (sys_ralranor_tables_schemes.TryGet(originalUserTableName, out UserTableSchemaAsString))
                    {
                        userTableSchemaItem = UserTableSchemaAsString.DeserializeXml<UserTableSchema>();
                        _transactionsCoordinator.SchemaCoordinator.RalranorTablesCompacter.DeleteTable(userTableSchemaItem.CompactedInfoPointer);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        private object table_lock = new object();
        /// <summary>
        /// Returns at once while the compactor is not activated.
        /// </summary>
        public void CompactTable(string originalUserTableName)
        {
            if (!RalranorTablesCompactor.COMPACTOR_IS_ACTIVATED)
            {
                return;
            }

            #region	ensure that for the UserTable exists record in the MelvoNor ralranorTables schema
            // check if the UserTableName is stored in the compaction map
            bool userTableNameIsInCompacterMap = false;
            // if not - create a new record in the MelvoNorTables schema
            string temp = string.Empty;
            UserTableSchema userTableSchemaItem = null;
            // The lookup and the insert run under one lock, so two callers on this instance that
            // compact a new table create only one entry.
            lock (table_lock)
            {
                try
                {
                    userTableNameIsInCompacterMap = sys_ralranor_tables_schemes.TryGet(originalUserTableName, out temp);
                    if (!userTableNameIsInCompacterMap)
                    {
                        userTableSchemaItem = new UserTableSchema();
                        userTableSchemaItem.CompactedInfoPointer = _transactionsCoordinator.SchemaCoordinator.RalranorTablesCompacter.NewTableCreatedInSchema();
                        sys_ralranor_tables_schemes[originalUserTableName] = userTableSchemaItem.SerializeXml();
                        // The entry is committed at once, so the new pointer is stored before
                        // compaction uses it.
                        sys_ralranor_tables_schemes.Commit();
                    }
                    else
                    {
                        userTableSchemaItem = temp.DeserializeXml<UserTableSchema>();
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            #endregion
            // TableName is set after the lock is released, so the name passed to the compactor
            // comes from the argument and not from the stored XML.
            userTableSchemaItem.TableName = originalUserTableName;
            _transactionsCoordinator.SchemaCoordinator.RalranorTablesCompacter.CompactTable(userTableSchemaItem);
        }
    }
}
