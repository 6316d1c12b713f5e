namespace MelvoNor.MTL
{
    /// <summary>
    /// READ and Fast read the committed rows of a snapshot; READ_SYNCHRO reserves the table and
    /// sees the transaction's own changes.
    /// </summary>
    public enum eSelectMode
    {
        READ,
        READ_SYNCHRO,
        Fast
    }

    public class TableRow<T, T1>
    {
        public T Key { get; set; }

        public T1 Value { get; set; }
    }
}
