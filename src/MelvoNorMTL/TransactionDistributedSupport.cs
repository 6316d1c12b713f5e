/*
 * Exposes distributed commit and rollback steps for one transaction. It forwards each call to the
 * transaction unit's coordinator and passes the unit itself, so the coordinator can tell which
 * transaction the step belongs to.
 */
namespace MelvoNor.MTL
{
    public class TransactionDistributedSupport
    {
        private TransactionUnit _transactionUnit = null;
        private MelvoNor.MTL.Transaction _transaction = null;

        public TransactionDistributedSupport(TransactionUnit transactionUnit, MelvoNor.MTL.Transaction transaction)
        {
            _transactionUnit = transactionUnit;
            _transaction = transaction;
        }

        public void DistributedCommitStart(long transactionId)
        {
            _transactionUnit.TransactionsCoordinator.DistributedCommitStart(_transactionUnit, transactionId);
        }

        public void DistributedRollback(long transactionId)
        {
            _transactionUnit.TransactionsCoordinator.DistributedRollback(_transactionUnit, transactionId);
        }

        /// <summary>
        /// Unlike the other two steps, ending the commit takes no transaction id; the unit alone
        /// identifies the transaction.
        /// </summary>
        public void DistributedCommitEnd()
        {
            _transactionUnit.TransactionsCoordinator.DistributedCommitEnd(_transactionUnit);
        }
    }
}
