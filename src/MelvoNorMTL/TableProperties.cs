/*
 * Carries the settings for one user table: key map, record persister, and cache and block
 * capacities. It exposes the key map and the persister untyped through ITableProperties. A new
 * instance starts with cache capacity 1 and block capacity 1024.
 */
using MelvoNor.General.Collections;
using MelvoNor.Persist;
using MelvoNor.Data;

namespace MelvoNor.MTL
{
    /// <summary>
    /// TableProperties saves user tables properties
    /// </summary>
    /// <typeparam name="T">Key</typeparam>
    /// <typeparam name="T1">Record</typeparam>
    public class TableProperties<T, T1> : ITableProperties
    {
        public TableProperties()
        {
            CacheCapacity = 1;
            BlockCapacity = 1024;
        }

        public IKeyMap<T> KeyMap { get; set; }
        public uint CacheCapacity { get; set; }
        public uint BlockCapacity { get; set; }

        public IBinaryPersist<IIndexer<T1>> RecordPersist { get; set; }

        /// <summary>
        /// These explicit members return the typed values as object, for code that holds only the
        /// interface.
        /// </summary>
        object ITableProperties.RecordPersist
        {
            get { return RecordPersist; }
        }

        object ITableProperties.KeyMap
        {
            get { return KeyMap; }
        }
        public static uint DefaultCacheCapacity = 1;
        public static uint DefaultBlockCapacity = 1;
        public static uint DefaultReadBlockCapacity = 1024;
    }
}
