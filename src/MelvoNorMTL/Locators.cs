using MelvoNor.Data;

namespace MelvoNor.MTL
{
    /// <summary>
    /// XTable is the current thread's read table.
    /// </summary>
    public interface IReadLocator
    {
        XTable XTable { get; }

        void RemoveReadLocatorsForTheThread(int threadId);
    }

    public interface IWriteLocator
    {
        XTable XTable { get; }
    }

    public interface ITableProperties
    {
        object KeyMap { get; }

        object RecordPersist { get; }
    }
}
