/*
 * Wraps an XTable for use inside a transaction and reports intended changes to the transactions
 * coordinator before passing each call through. Each modifying method first looks up this table by
 * name in the coordinator's TablesCoordinator and calls IntentToModifyRecord, then makes the
 * change on the wrapped table. Reads, enumeration, snapshots, the journal, commit and rollback go
 * straight to the wrapped table without that call. Because of this order, the wrapped table is
 * left unchanged if the intent call throws.
 */
using System.Collections.Generic;

using MelvoNor.Data;

namespace MelvoNor.MTL
{
    public class XTableMTL<TKey, TRecord> : ITransaction, IEnumerable<Row<TKey,TRecord>>
    {
        private XTable<TKey, TRecord> _xtable = null;
        private TransactionsCoordinator _transactionCoordinator = null;

        private string _tableName = string.Empty;

        public XTableMTL(XTable<TKey, TRecord> xtable, string tableName, TransactionsCoordinator transactionCoordinator)
        {
            _xtable = xtable;
            _tableName = tableName;
            _transactionCoordinator = transactionCoordinator;
        }

        public TRecord this[TKey key]
        {
            get
            {
                return _xtable[key];
            }
            set
            {
                // Single-record changes pass false to IntentToModifyRecord. Delete by range, Clear
                // and Merge pass true, since they can touch many records.
                _transactionCoordinator.TablesCoordinator.GetTable<TKey, TRecord>(_tableName).IntentToModifyRecord(false);

                _xtable[key] = value;
            }
        }

        public void Delete(TKey key)
        {
            _transactionCoordinator.TablesCoordinator.GetTable<TKey, TRecord>(_tableName).IntentToModifyRecord(false);

            _xtable.Delete(key);
        }

        public void Delete(TKey firstKey, TKey lastKey)
        {
            _transactionCoordinator.TablesCoordinator.GetTable<TKey, TRecord>(_tableName).IntentToModifyRecord(true);

            _xtable.Delete(firstKey, lastKey);
        }

        public void Clear()
        {
            _transactionCoordinator.TablesCoordinator.GetTable<TKey, TRecord>(_tableName).IntentToModifyRecord(true);

            _xtable.Clear();
        }

        public void Close()
        {
            // Close goes straight to the wrapped table without telling the coordinator.
            _xtable.Close();
        }

        public void Merge(XTable<TKey, TRecord> table)
        {
            _transactionCoordinator.TablesCoordinator.GetTable<TKey, TRecord>(_tableName).IntentToModifyRecord(true);

            _xtable.Merge(table);
        }

        public void Change(TKey key, TKey newKey)
        {
            _transactionCoordinator.TablesCoordinator.GetTable<TKey, TRecord>(_tableName).IntentToModifyRecord(false);

            _xtable.Change(key,newKey);
        }

        public void Swap(TKey key1, TKey key2)
        {
            _transactionCoordinator.TablesCoordinator.GetTable<TKey, TRecord>(_tableName).IntentToModifyRecord(false);

            _xtable.Swap(key1,key2);
        }


        public bool TryGet(TKey key, out TRecord record)
        {
            return _xtable.TryGet(key, out record);
        }

        public TRecord TryGetDefault(TKey key, TRecord defaultRecord)
        {
            return _xtable.TryGetDefault(key, defaultRecord);
        }

        public TRecord Find(TKey key)
        {
            return _xtable.Find(key);
        }

        public bool Exists(TKey key)
        {
            return _xtable.Exists(key);
        }

        /// <summary>
        /// The byte[] lookups are internal, so code outside this assembly can search by key only.
        /// </summary>
        internal Row<TKey,TRecord> FindNext(byte[] index)
        {
            return _xtable.FindNext(index);
        }

        public Row<TKey,TRecord> FindNext(TKey key)
        {
            return _xtable.FindNext(key);
        }

        internal Row<TKey,TRecord> FindPrev(byte[] index)
        {
            return _xtable.FindPrev(index);
        }

        public Row<TKey,TRecord> FindPrev(TKey key)
        {
            return _xtable.FindPrev(key);
        }

        public Row<TKey,TRecord> FindAfter(TKey key)
        {
            return _xtable.FindAfter(key);
        }

        public Row<TKey,TRecord> FindBefore(TKey key)
        {
            return _xtable.FindBefore(key);
        }

        /// <summary>
        /// Forward and Backward take their range ends in the order of travel: first then last going
        /// forward, last then first going backward.
        /// </summary>
        public IEnumerable<Row<TKey,TRecord>> Forward(byte[] firstIndex, byte[] lastIndex)
        {
            return _xtable.Forward(firstIndex,lastIndex);
        }

        public IEnumerable<Row<TKey,TRecord>> Forward(byte[] firstIndex)
        {
            return _xtable.Forward(firstIndex);
        }

        public IEnumerable<Row<TKey,TRecord>> Backward(byte[] lastIndex, byte[] firstIndex)
        {
            return _xtable.Backward(lastIndex, firstIndex);
        }

        public IEnumerable<Row<TKey,TRecord>> Backward(byte[] lastIndex)
        {
            return _xtable.Backward(lastIndex);
        }

        public IEnumerable<Row<TKey,TRecord>> Forward(TKey firstKey, TKey lastKey)
        {
            return _xtable.Forward(firstKey, lastKey);
        }

        public IEnumerable<Row<TKey,TRecord>> Backward(TKey lastKey, TKey firstKey)
        {
            return _xtable.Backward(lastKey, firstKey);
        }

        public IEnumerable<Row<TKey,TRecord>> Forward(TKey firstKey)
        {
            return _xtable.Forward(firstKey);
        }

        public IEnumerable<Row<TKey,TRecord>> Backward(TKey lastKey)
        {
            return _xtable.Backward(lastKey);
        }

        public IEnumerable<Row<TKey,TRecord>> Backward()
        {
            return _xtable.Backward();
        }

        public IEnumerable<Row<TKey,TRecord>> Forward()
        {
            return _xtable.Forward();
        }

        /// <summary>
        /// Both enumerator forms hand back the wrapped table's enumerator.
        /// </summary>
        public IEnumerator<Row<TKey,TRecord>> GetEnumerator()
        {
            return _xtable.GetEnumerator();
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _xtable.GetEnumerator();
        }

        public ulong Count 
        { 
            get
            {
                return _xtable.Count;
            }
        }

        public XTable<TKey, TRecord> Snapshot()
        {
            return _xtable.Snapshot();
        }

        public IEnumerable<JournalItem> Journal()
        {
            return _xtable.Journal();
        }

        /// <summary>
        /// Commit and Rollback are passed through without any coordinator call; only the modifying
        /// methods above make one.
        /// </summary>
        public void Commit()
        {
            _xtable.Commit();
        }

        public void Rollback()
        {
            _xtable.Rollback();
        }
    }
}
