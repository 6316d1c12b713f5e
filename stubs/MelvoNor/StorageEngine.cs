// Replacement for the storage library that the engine is built on, which can't be had: the storage
// engine over a database file, memory with a quota, or a chain of volumes.
using System;
using MelvoNor.Files;
using MelvoNor.Volumes;

namespace MelvoNor.Data
{
    public class StorageEngine : IDisposable
    {
        private StorageEngine(Device device)
        {
            Device = device;
            FileSystem = new FileSystem(device);
            Scheme = new Scheme(device);
        }

        internal Device Device { get; }

        public Scheme Scheme { get; }

        public FileSystem FileSystem { get; }

        public static StorageEngine FromFile(string path)
        {
            return new StorageEngine(new Device(new FileStore(path), ulong.MaxValue));
        }

        public static StorageEngine FromMemory(ulong quota)
        {
            return new StorageEngine(new Device(null, quota));
        }

        public static StorageEngine FromChain(VolumeChain chain)
        {
            return new StorageEngine(new Device(new ChainStore(chain), ulong.MaxValue));
        }

        public void Dispose()
        {
            Device.Dispose();
        }
    }

    public interface ITransaction
    {
        void Commit();

        void Rollback();
    }

    /// <summary>Commits several tables in one batch: after a crash all of them are there or none.</summary>
    public class Transaction
    {
        private readonly StorageEngine _engine;
        private readonly ITransaction[] _transactions;

        public Transaction(StorageEngine engine, ITransaction[] transactions)
        {
            _engine = engine;
            _transactions = transactions;
        }

        public void Commit()
        {
            _engine.Device.BeginBatch();
            try
            {
                foreach (ITransaction transaction in _transactions)
                {
                    transaction.Commit();
                }
            }
            finally
            {
                _engine.Device.EndBatch();
            }
        }

        public void Rollback()
        {
            foreach (ITransaction transaction in _transactions)
            {
                transaction.Rollback();
            }
        }
    }

    public class Locator
    {
        public Locator(string name)
        {
            Items = new[] { name };
        }

        public string[] Items { get; }

        public override string ToString()
        {
            return Items[0];
        }

        public static explicit operator string(Locator locator)
        {
            return locator.Items[0];
        }
    }

    public class Row<TKey, TRecord>
    {
        public Row(TKey key, TRecord record)
        {
            Key = key;
            Record = record;
        }

        public TKey Key { get; }

        public TRecord Record { get; }
    }

    /// <summary>One uncommitted change; Record is null for a deletion.</summary>
    public class JournalItem
    {
        public JournalItem(object key, object record)
        {
            Key = key;
            Record = record;
        }

        public object Key { get; }

        public object Record { get; }
    }
}
