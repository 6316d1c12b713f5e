using System.Linq;
using System.Collections.Generic;

using MelvoNor.Data;

namespace MelvoNor.MTL
{
    //It is responsible for operations concerning the table scheme such as creation, deletion and access for
    //configuration of various table properties.
    public class Scheme
    {
        private TransactionsCoordinator _transactionsCoordinator = null;

        /// <summary>
        /// Thin facade; every call is passed on to the coordinator's schema or tables part.
        /// </summary>
        public Scheme(TransactionsCoordinator transactionsCoordinator)
        {
            _transactionsCoordinator = transactionsCoordinator;
        }

        // The method required table name and table properties/
        //Important: Table properties defined via Table Properties interface.
        // Important: All tables are automatically created with default properties. If there is a necessity to change
        // these properties, the SetTableProperties method should be applied before the table is opened.
        // Important:  Once the properrties are set they cannot be changed anymore.
        public void SetTableProperties<T, T1>(string tableName, TableProperties<T, T1> tableProperties)
        {
            // Must be called before the table is first opened; properties cannot be changed once
            // set.
            _transactionsCoordinator.TablesCoordinator.SetTableProperties<T, T1>(tableName, tableProperties);
        }

        // Method checks if the table with the given name already exists in the schema
        public bool IF_TableExists(string tableName)
        {
            return _transactionsCoordinator.SchemaCoordinator.IF_TableExists(tableName);
        }

        // Deletes given table from the scheme

        //Important: All transactions which reserve this table and are currently open are automatically akcnowledged (from the
        //MelvoNorTables point of view its data is unrelevant). If after that the table is opened once again, the operations are going
        //to ads following the file structure.
        public void DeleteTable(string tableName, bool deleteAlsoRawFile)
        {
            // Only the raw-file path closes and deletes the table's underlying file; the other
            // path removes just the schema entry.
            if (deleteAlsoRawFile)
            {
                _transactionsCoordinator.SchemaCoordinator.DeleteTableWithRawFile(tableName, deleteAlsoRawFile);
            }
            else
            {
                _transactionsCoordinator.SchemaCoordinator.DeleteTable(tableName);
            }
        }

        /// <summary>
        /// Tables are deleted one by one; an exception stops the loop and leaves the earlier tables
        /// already deleted.
        /// </summary>
        public void DeleteTables(List<string> tableNames, bool deleteAlsoRawFile)
        {
            if (deleteAlsoRawFile)
            {
                tableNames.ForEach(r => _transactionsCoordinator.SchemaCoordinator.DeleteTableWithRawFile(r, deleteAlsoRawFile));
            }
            else
            {
                tableNames.ForEach(r => _transactionsCoordinator.SchemaCoordinator.DeleteTable(r));
            }
        }

        // Returns the list of all MELVONORTables (user tables) existing in the scheme
        public List<string> GetAllTablesNames()
        {
            return _transactionsCoordinator.SchemaCoordinator.GetAllTablesNames();
        }

        // Returns the desription of a given table.
        // Description contains the information on the key's type and value's type
        public List<string> GetTableDefinition(string tableName)
        {
           return _transactionsCoordinator.SchemaCoordinator.GetTableDefinition(tableName);
        }
    }
}
