/*
 * Wraps one StorageEngine, opened from a file, a volume chain, a directory of numbered volume
 * files or memory, and builds a TransactionsCoordinator and a Scheme over it. Every constructor
 * sets _engine and then calls Init. Init restores any interrupted table compaction. When the
 * shared distributed-transaction database lists unfinished commits, it also restores tables from
 * snapshots before the engine is handed out. Dispose first releases the shared coordinator
 * database if this engine is that database, then stops the transactions coordinator.
 */
namespace MelvoNor.MTL
{
    using System;
    using System.Linq;
    using MelvoNor;
    using MelvoNor.Data;
    using System.IO;
    using MelvoNor.Volumes;

    public class MelvoNorMTLengine : IDisposable
    {
        private Data.StorageEngine _engine;
        private TransactionsCoordinator _transactionsCoordinator;
        private VolumeChain volumeChain;

        /// <summary>
        /// Write-only; forwards to the coordinator, which exists once any constructor has returned.
        /// </summary>
        public EngineTransactionsLog TransactionLog
        {
            set
            {
                _transactionsCoordinator.TransactionsLog = value;
            }
        }

        private string vc_dbPath = string.Empty;
        private string vc_dbName = string.Empty;
        private string vc_dbNameExtension = string.Empty;
        /// <summary>
        /// Read only by chain_QuotaExceed, which only the volume-set constructor subscribes, and
        /// that constructor sets it first; the default is 1 * 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        private ulong vc_quota = 1 * 1024 * 1024;

        public MelvoNorMTLengine(string dbPath)
        {
            _engine = Data.StorageEngine.FromFile(dbPath);
            Init();
        }

        public MelvoNorMTLengine(VolumeChain volumeChain)
        {
            _engine = Data.StorageEngine.FromChain(volumeChain);
            Init();
        }

        public MelvoNorMTLengine(string dbPath, string dbName, string dbNameExtension, ulong maximumFileSize)
        {
            vc_dbName = dbName;
            vc_dbNameExtension = dbNameExtension;
            vc_dbPath = dbPath;
            vc_quota = maximumFileSize;

            volumeChain = new VolumeChain();

            // Subscribed before any volume is added, so the handler is attached for every use of
            // the chain.
            volumeChain.QuotaExceed += new VolumeChain.QuotaExceedDelegate(chain_QuotaExceed);

            // Existing volumes are matched as name.*.extension and added in the order of their
            // zero-padded numbers, which is the order they were made in.
            var volumes = Directory.GetFiles(dbPath + Path.DirectorySeparatorChar, dbName + ".*." + dbNameExtension);
            Array.Sort(volumes, StringComparer.Ordinal);
            foreach (string file_path in volumes)
            {
                // Each matching file becomes one volume, appended in sorted order.
                Volume new_volume = new Volume(file_path);
                volumeChain.Add(new_volume);
            }

            _engine = Data.StorageEngine.FromChain(volumeChain);
            Init();
        }

        void chain_QuotaExceed(VolumeChain sender, out string newVolumeFileName, out ulong volumeQuota)
        {
            // The new volume's number is the chain's current volume count, padded to five digits.
            // With path db, name data, extension vol and three volumes already, the name is
            // db/data.00003.vol on a slash-separated system, continuing the sequence the
            // constructor sorts.
            newVolumeFileName = vc_dbPath + Path.DirectorySeparatorChar + vc_dbName + ".{0:00000}." + vc_dbNameExtension;
            newVolumeFileName = string.Format(newVolumeFileName, sender.Volumes.Length);
            volumeQuota = vc_quota;
        }

        public MelvoNorMTLengine(ulong quota)
        {
            _engine = Data.StorageEngine.FromMemory(quota);
            Init();
        }

        private void Init()
        {
            _transactionsCoordinator = new TransactionsCoordinator(_engine);
            _scheme = new Scheme(_transactionsCoordinator);

            // Runs first, so any interrupted table compaction is settled before failed distributed
            // commits are looked at.
            _transactionsCoordinator.SchemaCoordinator.RalranorTablesCompacter.RestoreCompactingState();

            // The list comes from the shared coordinator database, so every engine initialised
            // while it exists sees the same ids. It is null when no such database exists,
            // including while that database's own engine is being constructed.
            var failedTransactionsList = DistributedTransactionCoordinator.GetFailedTransactionsList();
            if (failedTransactionsList != null && failedTransactionsList.Count() > 0)
            {
                //#REMEMBER# After rebooting of the engine failedTransactionList.Count() > 0 - it means that we have to restore databases from the snapshot
                try
                {
                    _transactionsCoordinator.RestoreTablesFromSnapshots(failedTransactionsList);
                }
                catch (Exception)
                {
                    // The coordinator is stopped before throwing, so the constructor fails and no
                    // usable engine is returned.
                    _transactionsCoordinator.StopEngine();
                    throw new Exception("MelvoNor.MTL.Init: Can't restore not rollbacked transaction tables from the snapshot");
                }
            }
        }

        public Transaction GetTransaction()
        {
            return _transactionsCoordinator.GetTransaction();
        }

        public Backup.Backup Backup(string backupFilePath)
        {
            // The backup works on the same storage engine this instance wraps.
            return new Backup.Backup(_engine, backupFilePath);
        }

        private Scheme _scheme;
        public Scheme Scheme
        {
            get { return _scheme; }
        }

        public void Dispose()
        {
            // Only the shared distributed-transaction database itself lets go of it here; other
            // engines leave it to the engines still running.
            DistributedTransactionCoordinator.DisposeDistributedTransactionDb(this);
            _transactionsCoordinator.StopEngine();
        }
    }
}
