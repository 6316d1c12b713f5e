/*
 * Looks up Transaction's generic method definitions once, the first time this class is used, and
 * hands them out by string key. Callers can then close them over types known only at run time. An
 * overload is identified by its name and its parameter count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelvoNor.MTL
{
    /// <summary>
    /// The Transaction's generic method definitions that TransactionNonGenerics closes over run-time
    /// types.
    /// </summary>
    public static class CachedReflections
    {
        /// <summary>
        /// This is filled by the static initializer, so an overload that does not match exactly one
        /// definition makes Single throw, and the first use of this class then fails with
        /// TypeInitializationException.
        /// </summary>
        private static Dictionary<string, object> _objects = new Dictionary<string, object>
        {
            { "Transaction/Method/Select", TransactionMethod("Select", 3) },
            { "Transaction/Method/SelectForward", TransactionMethod("SelectForward", 2) },
            { "Transaction/Method/SelectForwardStartKey", TransactionMethod("SelectForward", 3) },
            { "Transaction/Method/SelectForwardStartEndKey", TransactionMethod("SelectForward", 4) },
            { "Transaction/Method/SelectBackward", TransactionMethod("SelectBackward", 2) },
            { "Transaction/Method/SelectBackwardLastKey", TransactionMethod("SelectBackward", 3) },
            { "Transaction/Method/SelectBackwardLastFirstKey", TransactionMethod("SelectBackward", 4) },
            { "Transaction/Method/CountWithPossibleLocking", TransactionMethod("Count", 2) },
            { "Transaction/Method/MaxRowWithPossibleLocking", TransactionMethod("MaxRow", 2) },
            { "Transaction/Method/MinRowWithPossibleLocking", TransactionMethod("MinRow", 2) }
        };

        public static object GetObject(string key)
        {
            // The result is typed as object, so callers must cast it to MethodInfo; an unknown key
            // throws KeyNotFoundException.
            return _objects[key];
        }

        private static MethodInfo TransactionMethod(string name, int parametersCount)
        {
            // The count includes tableName and the select mode or locking flag. For example,
            // SelectForward has 2 parameters, then 3 with a start key and 4 with both keys.
            return typeof(Transaction).GetMethods().Single(r => r.Name == name && r.IsGenericMethodDefinition && r.GetParameters().Length == parametersCount);
        }
    }
}
