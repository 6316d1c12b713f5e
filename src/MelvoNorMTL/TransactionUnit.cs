using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelvoNor.MTL.Interfaces;

namespace MelvoNor.MTL
{
    /// <summary>
    /// The coordinator's record of one transaction: its thread, the tables it reserved for writing
    /// (until it is disposed) and the tables it waits for.
    /// </summary>
    public class TransactionUnit : IDisposable
    {
        private Dictionary<string, ITransactable> _transactionWriteTables = new Dictionary<string, ITransactable>();
        private List<string> _transactionWriteTablesAwaitingReservation = new List<string>();
        private object _sync = new object();

        public TransactionUnit(TransactionsCoordinator transactionsCoordinator)
        {
            TransactionsCoordinator = transactionsCoordinator;
            TransactionThreadId = Thread.CurrentThread.ManagedThreadId;
            Transaction = new Transaction(this);
        }

        public int TransactionThreadId { get; private set; }

        public Transaction Transaction { get; private set; }

        public TransactionsCoordinator TransactionsCoordinator { get; private set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// A null table only reserves the name.
        /// </summary>
        public void AddTransactionWriteTable(string tableName, ITransactable table)
        {
            lock (_sync)
            {
                if (table != null || !_transactionWriteTables.ContainsKey(tableName))
                {
                    _transactionWriteTables[tableName] = table;
                }
            }
        }

        public List<string> GetTransactionWriteTablesNames()
        {
            lock (_sync)
            {
                return _transactionWriteTables.Keys.ToList();
            }
        }

        public List<ITransactable> GetTransactionWriteTables()
        {
            lock (_sync)
            {
                return _transactionWriteTables.Values.Where(r => r != null).ToList();
            }
        }

        public void AddTransactionWriteTablesAwaitingReservation(List<string> tablesNames)
        {
            lock (_sync)
            {
                _transactionWriteTablesAwaitingReservation = _transactionWriteTablesAwaitingReservation.Union(tablesNames).ToList();
            }
        }

        public List<string> GetTransactionWriteTablesAwaitingReservation()
        {
            lock (_sync)
            {
                return _transactionWriteTablesAwaitingReservation.ToList();
            }
        }

        public void ClearTransactionWriteTablesAwaitingReservation(List<string> tablesNames)
        {
            lock (_sync)
            {
                _transactionWriteTablesAwaitingReservation.RemoveAll(r => tablesNames.Contains(r));
            }
        }

        /// <summary>
        /// The in-memory part of a commit: the thread's next read of its write tables sees the result.
        /// </summary>
        public void Commit()
        {
            RemoveReadLocatorsOfWriteTables();
        }

        public void RollBack()
        {
            RemoveReadLocatorsOfWriteTables();
        }

        /// <summary>
        /// Runs inside the coordinator's UnregisterTransaction: what the write tables still hold
        /// uncommitted is rolled back, since the next writer shares the tables.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            foreach (ITransactable table in GetTransactionWriteTables())
            {
                table.MelvoNorITransaction.Rollback();
            }
        }

        private void RemoveReadLocatorsOfWriteTables()
        {
            foreach (IReadLocator table in GetTransactionWriteTables().OfType<IReadLocator>())
            {
                table.RemoveReadLocatorsForTheThread(TransactionThreadId);
            }
        }
    }
}
