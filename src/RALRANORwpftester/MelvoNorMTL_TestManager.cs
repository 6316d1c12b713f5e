/*
 * Runs benchmark-style workloads against a MelvoNorMTL engine and writes timings and results to
 * the console. Each insert, select and table-creation method opens its own transaction from the
 * one engine held by the instance, does its work inside it, and disposes it at the end of a using
 * block. The insert methods time themselves with Stopwatch and, when a database path was given,
 * read the file size afterwards to print per-row figures. StartActionInThread lets a caller run
 * any of these on a new thread against the same shared engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelvoNor.MTL;
using System.Diagnostics;
using MelvoNor;
using System.IO;
using System.Threading;


namespace RALRANOR_wpf_tester
{
    public class MelvoNorMTL_TestManager
    {
        #region Vars
        /// <summary>
        /// Shared by every method and by any threads started through StartActionInThread; each
        /// method gets a fresh transaction from it rather than keeping one open.
        /// </summary>
        private MelvoNor.MTL.MelvoNorMTLengine _ralranor_engine;
        private string _dbPath = string.Empty;
        #endregion Vars

        #region Constructor
        /// <summary>
        /// Uses an engine built elsewhere, so several managers or threads can share one engine
        /// instance.
        /// </summary>
        public MelvoNorMTL_TestManager(MelvoNor.MTL.MelvoNorMTLengine ralranor_engine) 
        {
            _ralranor_engine = ralranor_engine; 
        }

        /// <summary>
        /// Builds its own engine from the path and keeps the path, so the insert methods can later
        /// read the database file's size from disk.
        /// </summary>
        public MelvoNorMTL_TestManager(string dbPath)
        {
            _dbPath = dbPath;
            _ralranor_engine = new MelvoNor.MTL.MelvoNorMTLengine(_dbPath);
        }
        #endregion constructor

        #region ReadOnly props

        public MelvoNor.MTL.MelvoNorMTLengine Engine 
        {
            get { return _ralranor_engine; }
        }
        #endregion ReadOnly props

        /// <summary>
        /// Inserts insertTimes batches of insertAtOnceQunatity rows in one transaction and commits
        /// once at the end. swAll covers the whole run including commit and dispose, swIteration
        /// covers each single InsertBatch call, and swCommit covers only the commit.
        /// </summary>
        public void InsertBatch_LongString(string tableName, string value, int insertAtOnceQunatity, int insertTimes, int identifierOfCaller, bool showInsertIterationResults, bool showCommitIterationResults, bool showTotalExecutionResults)
        {
            Stopwatch swAll = new Stopwatch();
            Stopwatch swIteration = new Stopwatch();
            Stopwatch swCommit = new Stopwatch();

            long maxKey = 0;
            int iAtOnce = insertAtOnceQunatity;
            int iiInsertTimes = insertTimes;
            Dictionary<long, string> data = new Dictionary<long, string>();

            swAll.Start();
            using (Transaction tr = _ralranor_engine.GetTransaction())
            {
                for (int ii = 0; ii < iiInsertTimes; ii++)
                {
                    data.Clear();  // insert batch- очищаем перед добавлением новой пачки
                    for (int i = 1; i <= iAtOnce; i++)
                    {
                        // Keys run without gaps across batches: with 100 rows per batch, batch
                        // ii=2 uses keys 201 to 300, so the whole run covers 1 to
                        // insertAtOnceQunatity*insertTimes.
                        maxKey = ii * iAtOnce + i;
                        data.Add(maxKey, maxKey.ToString() + "_" + value);
                    }
                    // Reset before each batch so every printed figure is one InsertBatch call, not
                    // a running total.
                    swIteration.Reset();
                    swIteration.Start();
                    tr.InsertBatch(tableName, data);
                    swIteration.Stop();
                    if (showInsertIterationResults)
                    {
                        // The count shown is cumulative, for example 300 after the third batch of
                        // 100.
                        Console.WriteLine("ID: {3}; inserted: {0}; {1} ms; {2} ticks;", ii * iAtOnce + iAtOnce, swIteration.ElapsedMilliseconds, swIteration.ElapsedTicks, identifierOfCaller);
                    }
                }

                swCommit.Start();
                tr.Commit();
                swCommit.Stop();
                if (showCommitIterationResults)
                {
                    Console.WriteLine("ID: {2}; COMMIT: {0} ms; {1} ticks;", swCommit.ElapsedMilliseconds, swCommit.ElapsedTicks, identifierOfCaller);
                }
            }
            swAll.Stop();
            if (showTotalExecutionResults)
            {
                // The total printed is the requested product of batch size and batch count, not a
                // count read back from the table.
                Console.WriteLine("ID: {2}; Inserted: {3}; TOTAL: {0} ms; {1} ticks; Now: {4}", swAll.ElapsedMilliseconds, swAll.ElapsedTicks, identifierOfCaller, insertAtOnceQunatity * insertTimes, DateTime.Now.ToString("HH:mm:ss.fff"));
            }
        }



        public void Select_READ_AllFromTable<T, T1>(string tableName) 
        {
            using (Transaction tr = _ralranor_engine.GetTransaction())
            {
                foreach (TableRow<T, T1> item in tr.SelectForward<T, T1>(tableName, eSelectMode.Fast))
                {
                    Console.WriteLine( string.Format("{0}: K: {1}; V: {2}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), item.Key, item.Value));
                }
            }
        }



        /// <summary>
        /// Prints the first rows of a forward scan, capped by quantity.
        /// </summary>
        public void Select_READ_FromTable<T, T1>(string tableName, int quantity) 
        {
            // Clamps the request: 0 or a negative value becomes 20, and 50000 becomes 10000.
            if (quantity <= 0) { quantity = 20; }
            if (quantity > 10000) { quantity = 10000; }

            using (Transaction tr = _ralranor_engine.GetTransaction())
            {
                // Take stops the enumeration once quantity rows have been read, so the scan does
                // not run to the end of the table.
                foreach (TableRow<T, T1> item in tr.SelectForward<T, T1>(tableName, eSelectMode.Fast).Take<TableRow<T, T1>>(quantity))
                {
                    Console.WriteLine(string.Format("{0}: K: {1}; V: {2}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"), item.Key, item.Value));
                }
            }
        }


        //
        // INSERT
        //


        /// <summary>
        /// long числа , начиная с текущего времени   
        /// каждый новый ключ +115 754 от предыдущего  длиной byteValueLength
        /// </summary>
        public ulong Insert_Sequential_LongKey_RandomByteValues(int quantityToInsert, string tableName, int byteValueLength, bool CommitInTheEnd, bool showOutput)
        {
            ulong rowCount = 0;
            int numberOfRecords = 20; // default value for tests

            // Only -1 keeps the default of 20; any other value, including 0 or a negative one, is
            // used as given, and the loop then runs no times.
            if (quantityToInsert != -1)
            { numberOfRecords = quantityToInsert; }

            Int64 long_seed = 0;
            System.Random random = new Random();
            // One buffer is refilled by NextBytes on each iteration and passed to every Insert
            // call.
            byte[] randomByteArrayValue = new byte[byteValueLength];

            //time
            Stopwatch sw = new Stopwatch();
            sw.Start();

            using (Transaction tr = _ralranor_engine.GetTransaction())
            {
                // Keys start from the current tick count and rise by 115754 each row, so the first
                // key is Ticks+115754 and keys stay strictly increasing within a run.
                long_seed = DateTime.Now.Ticks;

                for (int i = 0; i < numberOfRecords; i++)
                {
                    long_seed += 115754;
					        random.NextBytes(randomByteArrayValue);
                    tr.Insert<Int64, byte[]>(tableName, long_seed, randomByteArrayValue);
                    // With CommitInTheEnd false, Commit runs after every single insert, so the
                    // timing includes one commit per row.
                    if (CommitInTheEnd == false) { tr.Commit(); }
                }

                if (CommitInTheEnd == true) { tr.Commit(); }
                // The returned value is the engine's count for the table, read inside the same
                // transaction after the last commit.
                rowCount = tr.Count<Int64, byte[]>(tableName, true);
            }

            //time
            sw.Stop();
            
            // Reads the file size right after the transaction is disposed; with the engine-only
            // constructor _dbPath stays empty and the size is shown as 0.
            long fileLength = _dbPath == string.Empty ? 0 : new System.IO.FileInfo(_dbPath).Length ;
            // The per-row figures use integer division: 1000 ms over 200 rows prints 5 ms/row.
            if (showOutput) { Console.WriteLine("//DONE Insert_Sequential_LongKey_RandomByteValues: FileLen: {3} bytes; Rows: {4}; {0} ms; {1} bytes/row; {2} ms/row", sw.ElapsedMilliseconds, fileLength / numberOfRecords, sw.ElapsedMilliseconds / numberOfRecords, fileLength, numberOfRecords); }
            return rowCount;
        }






        /// <summary>
        /// Both key and value are fresh random bytes for every row. With a 1-byte key only 256
        /// distinct keys exist, so larger quantities must repeat keys.
        /// </summary>
        public ulong Insert_Random_ByteKey_RandomByteValues(int quantityToInsert, int byteKeySize, int byteValueSize,  string tableName, bool CommitInTheEnd, bool showOutput)
        {

            #region testing vars
            ulong rowCount = 0;
            System.Random random = new Random();
            int numberOfRecords = quantityToInsert;
            byte[] randomByteArrayValue = new byte[byteValueSize];
            byte[] randomByteArrayKey = new byte[byteKeySize];
            
            //time
            Stopwatch _stopWatch = new Stopwatch();
            _stopWatch.Start();
            #endregion testing vars

            using (Transaction tr = _ralranor_engine.GetTransaction())
            {
                for (int i = 0; i < numberOfRecords; i++)
                {
                    random.NextBytes(randomByteArrayValue);
                    random.NextBytes(randomByteArrayKey);
                    tr.Insert<byte[], byte[]>(tableName, randomByteArrayKey, randomByteArrayValue);
                    if (CommitInTheEnd == false) { tr.Commit(); }
                }

                if (CommitInTheEnd == true) { tr.Commit(); }
                rowCount = tr.Count<byte[], byte[]>(tableName);
            }

            //time
            _stopWatch.Stop();
            long fileLength = _dbPath == string.Empty ? 0 : new System.IO.FileInfo(_dbPath).Length;
            if (showOutput) { Console.WriteLine("//DONE Insert_Random_ByteKey_RandomByteValues: FileLen: {3} bytes; Rows: {4}; {0} ms; {1} bytes/row; {2} ms/row", _stopWatch.ElapsedMilliseconds, fileLength / numberOfRecords , _stopWatch.ElapsedMilliseconds / numberOfRecords, fileLength, quantityToInsert); }
            return rowCount;
        }




        //
        // threads
        //
        public void StartActionInThread(Action a) 
        {
            // The thread is started and not joined. It is a foreground thread, so the process
            // stays alive until the action returns.
            Thread t = new Thread(() => { a(); });
            t.Start();
        }


        //
        // NULL TABLES
        //
        public void CREATE_EMPTY_TABLES(int quantityOfTables, string prefix, bool CommitInTheEnd) 
        {
            #region testing vars
            System.Diagnostics.Stopwatch sw = new Stopwatch();
            sw.Start();
            #endregion

            using (Transaction tr = _ralranor_engine.GetTransaction())
            {
                for (int i = 0; i < quantityOfTables; i++)
                {
                    tr.Select<int, byte>(prefix + i.ToString(), eSelectMode.Fast, 1);
                }
            }
            sw.Stop();

            long fileLength = _dbPath == string.Empty ? 0 : new System.IO.FileInfo(_dbPath).Length;
            // Bytes per table and ms per table are integer quotients of the totals divided by
            // quantityOfTables.
            Console.WriteLine("//DONE CREATE_EMPTY_TABLES: FileLen: {0} bytes; Tables: {1}; {2} ms; {3} bytes/table; {4} ms/row", fileLength, quantityOfTables, sw.ElapsedMilliseconds ,fileLength / quantityOfTables, sw.ElapsedMilliseconds / quantityOfTables);
        }


        //
        // SHEME METHODS
        //


        public void SCHEMA_GetTableNames() 
        {
            Console.WriteLine("-----------   TABLES NAMES -------------");
            // Reads names from the engine's Scheme directly, without opening a transaction.
            foreach (string name in _ralranor_engine.Scheme.GetAllTablesNames()) 
            {
                Console.WriteLine(name);
            }
            Console.WriteLine("-----------   END OF TABLES NAMES -------------");
        }




        

    }
}
