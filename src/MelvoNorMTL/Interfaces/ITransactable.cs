using MelvoNor.Data;

namespace MelvoNor.MTL.Interfaces
{
    /// <summary>
    /// A table that a transaction writes: its native transaction, and the snapshot that a
    /// distributed commit takes of it and restores from.
    /// </summary>
    public interface ITransactable
    {
        string TableName { get; }

        ITransaction MelvoNorITransaction { get; }

        void SnapshotReadLocator(long transactionId);

        void RestoreLocatorsFromSnapshot(long transactionId);
    }
}
