/*
 * Holds a table name and an unsigned 64-bit pointer value.
 */
namespace MelvoNor.MTL
{
    public class UserTableSchema
    {
        public string TableName { get; set; }

        public ulong CompactedInfoPointer { get; set; }
    }
}
