// Replacement for the storage library that the engine is built on, which can't be had: the
// catalogue of tables, kept in its own raw file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelvoNor.Files;

namespace MelvoNor.Data
{
    public class SchemeRecord
    {
        public string KeyType { get; set; }

        public string RecordType { get; set; }

        public ulong Handle { get; set; }
    }

    public class Scheme
    {
        private readonly Device _device;
        private readonly object _sync = new object();
        private readonly SortedDictionary<string, SchemeRecord> _records = new SortedDictionary<string, SchemeRecord>(StringComparer.Ordinal);
        private readonly Dictionary<string, XTable> _open = new Dictionary<string, XTable>();
        private ulong _systemSize;

        internal Scheme(Device device)
        {
            _device = device;
            if (device.IsEmpty)
            {
                RawFile = new FileSystem(device).CreateFile();
                return;
            }
            RawFile = new RawFile(device, 1);
            var length = new byte[4];
            RawFile.Read(0, length, 0, 4);
            var bytes = new byte[BitConverter.ToInt32(length, 0)];
            RawFile.Read(4, bytes, 0, bytes.Length);
            var reader = new BinaryReader(new MemoryStream(bytes));
            while (reader.BaseStream.Position < bytes.Length)
            {
                _records.Add(reader.ReadString(), new SchemeRecord { KeyType = reader.ReadString(), RecordType = reader.ReadString(), Handle = reader.ReadUInt64() });
            }
            _systemSize = (ulong)bytes.Length;
        }

        public RawFile RawFile { get; }

        public ulong SystemSize
        {
            get { lock (_sync) return _systemSize; }
        }

        public ulong Size
        {
            get
            {
                lock (_sync)
                {
                    return _records.Keys.ToList().Aggregate(0UL, (sum, name) => sum + OpenXTable(new Locator(name)).Size);
                }
            }
        }

        public bool Exists(Locator locator)
        {
            lock (_sync) return _records.ContainsKey(locator.ToString());
        }

        public XTable<TKey, TRecord> OpenXTable<TKey, TRecord>(Locator locator)
        {
            return (XTable<TKey, TRecord>)OpenXTable(locator);
        }

        public XTable<TKey, TRecord> CreateXTable<TKey, TRecord>(Locator locator)
        {
            return (XTable<TKey, TRecord>)CreateXTable(locator, typeof(TKey), typeof(TRecord));
        }

        /// <summary>Null when the table is absent; one table opened twice is the same object.</summary>
        public XTable OpenXTable(Locator locator)
        {
            string name = locator.ToString();
            lock (_sync)
            {
                if (_open.TryGetValue(name, out XTable table))
                {
                    return table;
                }
                if (!_records.TryGetValue(name, out SchemeRecord record))
                {
                    return null;
                }
                table = NewTable(Type.GetType(record.KeyType, true), Type.GetType(record.RecordType, true), new FileSystem(_device).OpenFile(record.Handle));
                table.Load();
                _open.Add(name, table);
                return table;
            }
        }

        public XTable CreateXTable(Locator locator, Type keyType, Type recordType)
        {
            string name = locator.ToString();
            lock (_sync)
            {
                if (_records.ContainsKey(name))
                {
                    throw new InvalidOperationException("MelvoNor: table " + name + " exists already");
                }
                XTable table = NewTable(keyType, recordType, new FileSystem(_device).CreateFile());
                _records.Add(name, new SchemeRecord { KeyType = keyType.AssemblyQualifiedName, RecordType = recordType.AssemblyQualifiedName, Handle = table.RawFile.Handle });
                _open.Add(name, table);
                return table;
            }
        }

        public void Delete(Locator locator)
        {
            lock (_sync)
            {
                _records.Remove(locator.ToString());
                _open.Remove(locator.ToString());
            }
        }

        /// <summary>Writes the whole catalogue, so that created and deleted tables are durable.</summary>
        public void Commit()
        {
            lock (_sync)
            {
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                writer.Write(0);
                foreach (KeyValuePair<string, SchemeRecord> record in _records)
                {
                    writer.Write(record.Key);
                    writer.Write(record.Value.KeyType);
                    writer.Write(record.Value.RecordType);
                    writer.Write(record.Value.Handle);
                }
                _systemSize = (ulong)stream.Length - 4;
                stream.Position = 0;
                writer.Write((int)_systemSize);
                RawFile.Write(0, stream.ToArray(), 0, (int)stream.Length);
                RawFile.Flush();
            }
        }

        public IEnumerable<Row<Locator, SchemeRecord>> Forward()
        {
            lock (_sync)
            {
                return _records.Select(r => new Row<Locator, SchemeRecord>(new Locator(r.Key), r.Value)).ToList();
            }
        }

        internal static XTable NewTable(Type keyType, Type recordType, RawFile rawFile)
        {
            return (XTable)Activator.CreateInstance(typeof(XTable<,>).MakeGenericType(keyType, recordType),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { rawFile }, null);
        }
    }
}
