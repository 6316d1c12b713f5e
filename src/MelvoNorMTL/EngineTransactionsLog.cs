/*
 * Appends transaction operations to a log file as UTF-8 encoded XML, one serialized
 * TransactionOperation per Log call. The constructor opens the file once in append mode and lets
 * other readers open it while it is being written. The stream stays open across calls until
 * Dispose closes it. Each Log call writes its record and flushes at once.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using MelvoNor.MTL.Utils.Serialization;

namespace MelvoNor.MTL
{
    public class EngineTransactionsLog : IDisposable
    {
        
        public enum eTransactionOperationType : int
        {
            INSERT = 0,
            UPDATE = 1,
            UPDATE_KEY = 2,
            DELETE = 3,
            COMMIT = 4
        }

        public class TransactionOperation
        {
            private object _key = null;
            private object _value = null;

            private string _keyType = string.Empty;
            private string _valueType = string.Empty;

            /// <summary>
            /// A new operation is an INSERT until the caller sets another type.
            /// </summary>
            public TransactionOperation()
            {
                TransactionOperationType = eTransactionOperationType.INSERT;
            }

            public eTransactionOperationType TransactionOperationType { get; set; }

            public string TableName { get; set; }

            public Int32 ManagedThreadId { get; set; }

            public string KeyType
            {
                get { return _keyType; }
            }

            public string ValueType
            {
                get { return _valueType; }
            }

            public object Key
            {
                get
                {
                    return _key;
                }
                set
                {
                    // Setting Key also records its runtime type name for KeyType, so the value
                    // must not be null: GetType on a null reference throws NullReferenceException.
                    _key = value;

                    _keyType = _key.GetType().ToString();
                }
            }

            public object Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    // As with Key, the type name is captured here, so a null value throws.
                    _value = value;

                    _valueType = _value.GetType().ToString();
                }
            }
        }

        private EngineTransactionsLogSetup _setup = null;

        private FileStream _currentLogFile = null;

        public EngineTransactionsLog(EngineTransactionsLogSetup setup)
        {
            _setup = setup;

            // The path is folder, separator and base name joined as written. FileMode.Append
            // creates the file if it is absent and puts every write at its end.
            _currentLogFile = File.Open(_setup.LogFilesFolderName + Path.DirectorySeparatorChar + _setup.LogFileBaseName, FileMode.Append, FileAccess.Write, FileShare.Read);
        }

        public void Log(TransactionOperation transactionOperation)
        {
            var serializedTransactionOperation = transactionOperation.SerializeXml();

            var transactionOperationData = Encoding.UTF8.GetBytes(serializedTransactionOperation);

            _currentLogFile.Write(transactionOperationData,0, transactionOperationData.Length);
            // Flushing after each write keeps the record from waiting in the stream's buffer until
            // a later call.
            _currentLogFile.Flush();
        }

        public void Dispose()
        {
            // Log must not be called after this, because the stream it writes to is closed.
            _currentLogFile.Close();
        }
    }
}
