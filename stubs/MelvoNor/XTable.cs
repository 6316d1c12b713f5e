// Replacement for the storage library that the engine is built on, which can't be had: a table of
// rows ordered by the index bytes of its key map, holding its committed rows and its own
// uncommitted changes, kept in its raw file as a log of put, delete and clear records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelvoNor.Files;

namespace MelvoNor.Data
{
    internal class Entry
    {
        public byte[] Key;
        public byte[] Record;
        public ulong Size;
    }

    internal class IndexComparer : IComparer<byte[]>
    {
        public static readonly IndexComparer Instance = new IndexComparer();

        public int Compare(byte[] x, byte[] y)
        {
            int length = Math.Min(x.Length, y.Length);
            for (int i = 0; i < length; i++)
            {
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }
            return x.Length.CompareTo(y.Length);
        }
    }

    public abstract class XTable : ITransaction
    {
        private const byte _opPut = 1;
        private const byte _opDelete = 2;
        private const byte _opClear = 3;

        private readonly object _sync = new object();
        private SortedList<byte[], Entry> _committed = new SortedList<byte[], Entry>(IndexComparer.Instance);
        private SortedList<byte[], Entry> _changes = new SortedList<byte[], Entry>(IndexComparer.Instance);
        private bool _cleared;
        private ulong _size;
        private bool _readOnly;

        internal XTable(Type keyType, Type recordType, RawFile rawFile)
        {
            KeyType = keyType;
            RecordType = recordType;
            RawFile = rawFile;
        }

        public Type KeyType { get; }

        public Type RecordType { get; }

        public RawFile RawFile { get; }

        /// <summary>Kept for the caller; records go through the codec.</summary>
        public object RecordPersist { get; set; }

        /// <summary>Kept for the caller; everything is in memory.</summary>
        public uint BlockCapacity { get; set; }

        /// <summary>Kept for the caller; everything is in memory.</summary>
        public uint CacheCapacity { get; set; }

        /// <summary>Setting it orders the rows by the new map.</summary>
        public object KeyMap
        {
            get { return KeyMapObject; }
            set
            {
                lock (_sync)
                {
                    SetKeyMap(value);
                    _committed = Reindex(_committed);
                    _changes = Reindex(_changes);
                }
            }
        }

        /// <summary>Bytes of the committed records that hold live rows.</summary>
        public ulong Size
        {
            get { lock (_sync) return _size; }
        }

        public ulong Count
        {
            get
            {
                lock (_sync)
                {
                    if (_changes.Count == 0 && !_cleared)
                    {
                        return (ulong)_committed.Count;
                    }
                }
                return (ulong)Scan(null, true, null, true, false).LongCount();
            }
        }

        public object this[object key]
        {
            get
            {
                Entry entry = FindEntry(key);
                if (entry == null)
                {
                    throw new KeyNotFoundException("MelvoNor: no row with key " + key);
                }
                return Codec.Deserialize(RecordType, entry.Record);
            }
            set
            {
                Put(key, value);
            }
        }

        internal abstract object KeyMapObject { get; }

        internal abstract void SetKeyMap(object keyMap);

        internal abstract byte[] IndexOf(object key);

        public IEnumerable<Row<object, object>> Forward()
        {
            return Scan(null, true, null, true, false).Select(e => new Row<object, object>(Codec.Deserialize(KeyType, e.Key), Codec.Deserialize(RecordType, e.Record)));
        }

        /// <summary>Appends the changes to the raw file and flushes; only then do they become the committed rows.</summary>
        public void Commit()
        {
            lock (_sync)
            {
                CheckWritable();
                if (_changes.Count == 0 && !_cleared)
                {
                    return;
                }
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                var committed = _cleared ? new SortedList<byte[], Entry>(IndexComparer.Instance) : new SortedList<byte[], Entry>(_committed, IndexComparer.Instance);
                ulong size = _cleared ? 0 : _size;
                if (_cleared)
                {
                    writer.Write(_opClear);
                }
                foreach (KeyValuePair<byte[], Entry> change in _changes)
                {
                    if (committed.TryGetValue(change.Key, out Entry old))
                    {
                        size -= old.Size;
                        committed.Remove(change.Key);
                        if (change.Value.Record == null)
                        {
                            writer.Write(_opDelete);
                            writer.Write(old.Key.Length);
                            writer.Write(old.Key);
                        }
                    }
                    if (change.Value.Record != null)
                    {
                        long start = stream.Length;
                        writer.Write(_opPut);
                        writer.Write(change.Value.Key.Length);
                        writer.Write(change.Value.Key);
                        writer.Write(change.Value.Record.Length);
                        writer.Write(change.Value.Record);
                        change.Value.Size = (ulong)(stream.Length - start);
                        committed.Add(change.Key, change.Value);
                        size += change.Value.Size;
                    }
                }
                byte[] bytes = stream.ToArray();
                RawFile.Write(RawFile.Length, bytes, 0, bytes.Length);
                RawFile.Flush();
                _committed = committed;
                _size = size;
                _changes.Clear();
                _cleared = false;
            }
        }

        public void Rollback()
        {
            lock (_sync)
            {
                _changes.Clear();
                _cleared = false;
            }
        }

        /// <summary>The scheme shares one object for each table, so closing leaves it usable.</summary>
        public void Close()
        {
        }

        internal void Load()
        {
            var data = new byte[RawFile.Length];
            RawFile.Read(0, data, 0, data.Length);
            var reader = new BinaryReader(new MemoryStream(data));
            while (reader.BaseStream.Position < data.Length)
            {
                long start = reader.BaseStream.Position;
                byte op = reader.ReadByte();
                if (op == _opClear)
                {
                    _committed.Clear();
                    _size = 0;
                    continue;
                }
                var entry = new Entry { Key = reader.ReadBytes(reader.ReadInt32()) };
                byte[] index = IndexOf(Codec.Deserialize(KeyType, entry.Key));
                if (_committed.TryGetValue(index, out Entry old))
                {
                    _size -= old.Size;
                    _committed.Remove(index);
                }
                if (op == _opPut)
                {
                    entry.Record = reader.ReadBytes(reader.ReadInt32());
                    entry.Size = (ulong)(reader.BaseStream.Position - start);
                    _committed.Add(index, entry);
                    _size += entry.Size;
                }
            }
        }

        /// <summary>A read-only table of the committed rows as they are now.</summary>
        internal XTable SnapshotTable()
        {
            XTable snapshot = Scheme.NewTable(KeyType, RecordType, RawFile);
            lock (_sync)
            {
                snapshot.SetKeyMap(KeyMapObject);
                snapshot._committed = _committed;
                snapshot._size = _size;
                snapshot._readOnly = true;
            }
            return snapshot;
        }

        internal Entry FindEntry(object key)
        {
            byte[] index = IndexOf(key);
            lock (_sync)
            {
                if (_changes.TryGetValue(index, out Entry entry))
                {
                    return entry.Record == null ? null : entry;
                }
                if (_cleared)
                {
                    return null;
                }
                _committed.TryGetValue(index, out entry);
                return entry;
            }
        }

        internal void Put(object key, object record)
        {
            Change(key, Codec.Serialize(RecordType, record));
        }

        internal void Remove(object key)
        {
            Change(key, null);
        }

        public void Clear()
        {
            lock (_sync)
            {
                CheckWritable();
                _changes.Clear();
                _cleared = true;
            }
        }

        internal IEnumerable<JournalItem> JournalItems()
        {
            lock (_sync)
            {
                return _changes.Values.Select(e => new JournalItem(Codec.Deserialize(KeyType, e.Key), e.Record == null ? null : Codec.Deserialize(RecordType, e.Record))).ToList();
            }
        }

        /// <summary>
        /// The rows of the committed and uncommitted view between low and high, forward from low or
        /// backward from high; a null bound is open.
        /// </summary>
        internal IEnumerable<Entry> Scan(byte[] low, bool lowInclusive, byte[] high, bool highInclusive, bool backward)
        {
            IList<byte[]> committedKeys;
            IList<Entry> committedValues;
            byte[][] changedKeys;
            Entry[] changedValues;
            lock (_sync)
            {
                committedKeys = _cleared ? new byte[0][] : _committed.Keys;
                committedValues = _cleared ? new Entry[0] : _committed.Values;
                changedKeys = _changes.Keys.ToArray();
                changedValues = _changes.Values.ToArray();
            }
            int step = backward ? -1 : 1;
            int i = Start(committedKeys, low, lowInclusive, high, highInclusive, backward);
            int j = Start(changedKeys, low, lowInclusive, high, highInclusive, backward);
            while (true)
            {
                byte[] a = i >= 0 && i < committedKeys.Count ? committedKeys[i] : null;
                byte[] b = j >= 0 && j < changedKeys.Length ? changedKeys[j] : null;
                if (a == null && b == null)
                {
                    yield break;
                }
                int order = a == null ? 1 : b == null ? -1 : step * IndexComparer.Instance.Compare(a, b);
                byte[] index = order < 0 ? a : b;
                Entry entry = order < 0 ? committedValues[i] : changedValues[j];
                if (order >= 0)
                {
                    j += step;
                }
                if (order <= 0)
                {
                    i += step;
                }
                int past = backward
                    ? (low == null ? 1 : IndexComparer.Instance.Compare(index, low))
                    : (high == null ? 1 : IndexComparer.Instance.Compare(high, index));
                if (past < 0 || (past == 0 && !(backward ? lowInclusive : highInclusive)))
                {
                    yield break;
                }
                if (entry.Record != null)
                {
                    yield return entry;
                }
            }
        }

        private static int Start(IList<byte[]> keys, byte[] low, bool lowInclusive, byte[] high, bool highInclusive, bool backward)
        {
            if (backward)
            {
                return (high == null ? keys.Count : Bound(keys, high, highInclusive)) - 1;
            }
            return low == null ? 0 : Bound(keys, low, !lowInclusive);
        }

        /// <summary>The first position whose key is after the given one, or not before it.</summary>
        private static int Bound(IList<byte[]> keys, byte[] key, bool after)
        {
            int lo = 0;
            int hi = keys.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                int order = IndexComparer.Instance.Compare(keys[mid], key);
                if (order < 0 || (after && order == 0))
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            return lo;
        }

        private void Change(object key, byte[] record)
        {
            var entry = new Entry { Key = Codec.Serialize(KeyType, key), Record = record };
            byte[] index = IndexOf(key);
            lock (_sync)
            {
                CheckWritable();
                _changes[index] = entry;
            }
        }

        private SortedList<byte[], Entry> Reindex(SortedList<byte[], Entry> rows)
        {
            var reindexed = new SortedList<byte[], Entry>(IndexComparer.Instance);
            foreach (Entry entry in rows.Values)
            {
                reindexed[IndexOf(Codec.Deserialize(KeyType, entry.Key))] = entry;
            }
            return reindexed;
        }

        private void CheckWritable()
        {
            if (_readOnly)
            {
                throw new InvalidOperationException("MelvoNor: a snapshot is read-only");
            }
        }
    }

    public class XTable<TKey, TRecord> : XTable, ITransaction, IEnumerable<Row<TKey, TRecord>>
    {
        private IKeyMap<TKey> _keyMap = new DefaultKeyMap<TKey>();

        internal XTable(RawFile rawFile)
            : base(typeof(TKey), typeof(TRecord), rawFile)
        {
        }

        public new IKeyMap<TKey> KeyMap
        {
            get { return _keyMap; }
            set { base.KeyMap = value; }
        }

        internal override object KeyMapObject
        {
            get { return _keyMap; }
        }

        public TRecord this[TKey key]
        {
            get { return (TRecord)base[key]; }
            set { Put(key, value); }
        }

        public bool TryGet(TKey key, out TRecord record)
        {
            Entry entry = FindEntry(key);
            record = entry == null ? default(TRecord) : (TRecord)Codec.Deserialize(RecordType, entry.Record);
            return entry != null;
        }

        public TRecord TryGetDefault(TKey key, TRecord defaultRecord)
        {
            return TryGet(key, out TRecord record) ? record : defaultRecord;
        }

        public TRecord Find(TKey key)
        {
            return TryGetDefault(key, default(TRecord));
        }

        public bool Exists(TKey key)
        {
            return FindEntry(key) != null;
        }

        public void Delete(TKey key)
        {
            Remove(key);
        }

        public void Delete(TKey firstKey, TKey lastKey)
        {
            foreach (Row<TKey, TRecord> row in Forward(firstKey, lastKey).ToList())
            {
                Remove(row.Key);
            }
        }

        public void Merge(XTable<TKey, TRecord> table)
        {
            foreach (Row<TKey, TRecord> row in table)
            {
                this[row.Key] = row.Record;
            }
        }

        public void Change(TKey key, TKey newKey)
        {
            TRecord record = this[key];
            Remove(key);
            this[newKey] = record;
        }

        public void Swap(TKey key1, TKey key2)
        {
            TRecord record1 = this[key1];
            this[key1] = this[key2];
            this[key2] = record1;
        }

        public Row<TKey, TRecord> FindNext(byte[] index)
        {
            return Rows(Scan(index, true, null, true, false)).FirstOrDefault();
        }

        public Row<TKey, TRecord> FindNext(TKey key)
        {
            return FindNext(IndexOf(key));
        }

        public Row<TKey, TRecord> FindAfter(TKey key)
        {
            return Rows(Scan(IndexOf(key), false, null, true, false)).FirstOrDefault();
        }

        public Row<TKey, TRecord> FindPrev(byte[] index)
        {
            return Rows(Scan(null, true, index, true, true)).FirstOrDefault();
        }

        public Row<TKey, TRecord> FindPrev(TKey key)
        {
            return FindPrev(IndexOf(key));
        }

        public Row<TKey, TRecord> FindBefore(TKey key)
        {
            return Rows(Scan(null, true, IndexOf(key), false, true)).FirstOrDefault();
        }

        public new IEnumerable<Row<TKey, TRecord>> Forward()
        {
            return Rows(Scan(null, true, null, true, false));
        }

        public IEnumerable<Row<TKey, TRecord>> Forward(byte[] firstIndex)
        {
            return Rows(Scan(firstIndex, true, null, true, false));
        }

        public IEnumerable<Row<TKey, TRecord>> Forward(byte[] firstIndex, byte[] lastIndex)
        {
            return Rows(Scan(firstIndex, true, lastIndex, true, false));
        }

        public IEnumerable<Row<TKey, TRecord>> Forward(TKey firstKey)
        {
            return Forward(IndexOf(firstKey));
        }

        public IEnumerable<Row<TKey, TRecord>> Forward(TKey firstKey, TKey lastKey)
        {
            return Forward(IndexOf(firstKey), IndexOf(lastKey));
        }

        public IEnumerable<Row<TKey, TRecord>> Backward()
        {
            return Rows(Scan(null, true, null, true, true));
        }

        public IEnumerable<Row<TKey, TRecord>> Backward(byte[] lastIndex)
        {
            return Rows(Scan(null, true, lastIndex, true, true));
        }

        public IEnumerable<Row<TKey, TRecord>> Backward(byte[] lastIndex, byte[] firstIndex)
        {
            return Rows(Scan(firstIndex, true, lastIndex, true, true));
        }

        public IEnumerable<Row<TKey, TRecord>> Backward(TKey lastKey)
        {
            return Backward(IndexOf(lastKey));
        }

        public IEnumerable<Row<TKey, TRecord>> Backward(TKey lastKey, TKey firstKey)
        {
            return Backward(IndexOf(lastKey), IndexOf(firstKey));
        }

        public XTable<TKey, TRecord> Snapshot()
        {
            return (XTable<TKey, TRecord>)SnapshotTable();
        }

        public IEnumerable<JournalItem> Journal()
        {
            return JournalItems();
        }

        public IEnumerator<Row<TKey, TRecord>> GetEnumerator()
        {
            return Forward().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override void SetKeyMap(object keyMap)
        {
            _keyMap = (IKeyMap<TKey>)keyMap;
        }

        internal override byte[] IndexOf(object key)
        {
            return _keyMap.ToIndex((TKey)key);
        }

        private IEnumerable<Row<TKey, TRecord>> Rows(IEnumerable<Entry> entries)
        {
            return entries.Select(e => new Row<TKey, TRecord>((TKey)Codec.Deserialize(KeyType, e.Key), (TRecord)Codec.Deserialize(RecordType, e.Record)));
        }
    }
}
