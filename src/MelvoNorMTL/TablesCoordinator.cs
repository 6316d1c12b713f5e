/*
 * Caches one TableLocators object per table name for a TransactionsCoordinator, creating it on the
 * first GetTable call, and keeps a separate map of table properties. Each map has its own
 * ReaderWriterLockSlim: lookups take read locks, while creation and removal take write locks. Only
 * GetTable creates locators. The interface getters and the property getters return null for
 * unknown names, and DeleteTable only drops the cached locator.
 */
namespace MelvoNor.MTL
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class TablesCoordinator
    {
        private TransactionsCoordinator _transactionsCoordinator;
        public TablesCoordinator(TransactionsCoordinator transactionsCoordinator)
        {
            _transactionsCoordinator = transactionsCoordinator;
        }

        #region Tables
        /// <summary>
        /// Values are TableLocators&lt;T, T1&gt; of whatever types the first GetTable call for that
        /// name used.
        /// </summary>
        private Dictionary<string, object> _tables = new Dictionary<string, object>();
        private ReaderWriterLockSlim _sync_tables = new ReaderWriterLockSlim();

        public TableLocators<T, T1> GetTable<T, T1>(string tableName)
        {
            object locator = null;

            // An upgradeable read lets lookups run alongside plain readers, and only one thread at
            // a time can hold it, so two GetTable calls never both create a locator for one name.
            _sync_tables.EnterUpgradeableReadLock();
            try
            {
                _tables.TryGetValue(tableName, out locator);
                if (locator != null)
                {
                    // The cast fixes the types: asking for a name with type arguments other than
                    // those it was created with throws InvalidCastException.
                    return (TableLocators<T, T1>)locator;
                }

                _sync_tables.EnterWriteLock();
                try
                {
                    // Looked up again under the write lock, so the name is added only if it is
                    // still absent; Dictionary.Add would throw on a duplicate.
                    _tables.TryGetValue(tableName, out locator);
                    if (locator != null)
                    {
                        return (TableLocators<T, T1>)locator;
                    }

                    var tbl = new TableLocators<T, T1>(_transactionsCoordinator, tableName);
                    _tables.Add(tableName, tbl);
                    return tbl;
                }
                finally
                {
                    _sync_tables.ExitWriteLock();
                }
            }
            finally
            {
                // The inner finally has already released the write lock, so the write lock is
                // always released before the upgradeable lock.
                _sync_tables.ExitUpgradeableReadLock();
            }
        }

        public IReadLocator GetTableAsIReadLocator(string tableName)
        {
            object locator = null;

            _sync_tables.EnterReadLock();
            try
            {
                // Never creates a locator; names not yet opened through GetTable give null.
                _tables.TryGetValue(tableName, out locator);
                if (locator != null)
                {
                    return (IReadLocator)locator;
                }
                return null;
            }
            finally
            {
                _sync_tables.ExitReadLock();
            }
        }

        public IWriteLocator GetTableAsIWriteLocator(string tableName)
        {
            object locator = null;

            _sync_tables.EnterReadLock();
            try
            {
                // Same lookup as GetTableAsIReadLocator, cast to the write interface instead.
                _tables.TryGetValue(tableName, out locator);
                if (locator != null)
                {
                    return (IWriteLocator)locator;
                }
                return null;
            }
            finally
            {
                _sync_tables.ExitReadLock();
            }
        }

        public DateTime DeleteTable(string tableName)
        {
            _sync_tables.EnterWriteLock();
            try
            {
                object locator = null;
                _tables.TryGetValue(tableName, out locator);
                if (locator != null)
                {
                    // Removes only the cached locator; the table properties for the name stay. The
                    // current local time is returned whether or not the name was cached.
                    _tables.Remove(tableName);
                }
                return DateTime.Now;
            }
            finally
            {
                _sync_tables.ExitWriteLock();
            }
        }

        #endregion

        #region Tables Properties
        private Dictionary<string, object> _tablesProperties = new Dictionary<string, object>();
        private ReaderWriterLockSlim _sync_tablesProperties = new ReaderWriterLockSlim();

        public void SetTableProperties<T, T1>(string tableName, TableProperties<T, T1> tableProperties)
        {
            _sync_tablesProperties.EnterWriteLock();
            try
            {
                // Add throws ArgumentException if the name already has properties, so properties
                // can be set only once per name.
                _tablesProperties.Add(tableName, tableProperties);
            }
            finally
            {
                _sync_tablesProperties.ExitWriteLock();
            }
        }

        public TableProperties<T, T1> GetTableProperties<T, T1>(string tableName)
        {
            _sync_tablesProperties.EnterReadLock();
            try
            {
                object tableProperties = null;
                // A missing name gives null; a value stored with other type arguments throws
                // InvalidCastException on the cast.
                _tablesProperties.TryGetValue(tableName, out tableProperties);
                if (tableProperties != null)
                {
                    return (TableProperties<T, T1>)tableProperties;
                }
                return null;
            }
            finally
            {
                _sync_tablesProperties.ExitReadLock();
            }
        }

        public ITableProperties GetTableProperties(string tableName)
        {
            _sync_tablesProperties.EnterReadLock();
            try
            {
                object tableProperties = null;
                // Non-generic view of the same map, for callers that don't know the key and value
                // types.
                _tablesProperties.TryGetValue(tableName, out tableProperties);
                if (tableProperties != null)
                {
                    return (ITableProperties)tableProperties;
                }
                return null;
            }
            finally
            {
                _sync_tablesProperties.ExitReadLock();
            }
        }
        #endregion
    }
}
