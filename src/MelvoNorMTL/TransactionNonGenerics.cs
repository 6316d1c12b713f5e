/*
 * Lets callers that have only type objects and strings run generic Transaction reads and get XML
 * text back. Each method fetches a cached MethodInfo by key from CachedReflections and closes it
 * over keyType and valueType with MakeGenericMethod. It turns the mode into an eSelectMode with
 * Enum.Parse and the keys into keyType with Convert.ChangeType, then invokes the method on the
 * wrapped transaction. Range reads copy at most quantity rows into a List of TableRow of the two
 * types and serialize that list with SerializeXml. Count, MaxRow and MinRow take a locking flag
 * from the mode string instead.
 */
namespace MelvoNor.MTL
{
    using System;
    using System.Collections.Generic;
    using MelvoNor.MTL.Utils.Serialization;
    using System.Reflection;

    public class TransactionNonGenerics
    {
        /// <summary>
        /// Every call runs on this one transaction; the wrapper keeps no other state.
        /// </summary>
        private Transaction _transaction;
        public TransactionNonGenerics(Transaction transaction)
        {
            _transaction = transaction;
        }

        public string Select(string tableName, Type keyType, Type valueType, string selectMode, string key)
        {
            string s = string.Empty;

            // The cached entry must be the open generic Select method, so MakeGenericMethod can
            // close it over the two types.
            MethodInfo methodSelect = (MethodInfo)CachedReflections.GetObject("Transaction/Method/Select");
            MethodInfo genericMethodSelect = methodSelect.MakeGenericMethod(keyType, valueType);
            // Enum.Parse is case-sensitive here and throws ArgumentException for an unknown mode
            // name. Convert.ChangeType turns the key text into keyType, for example "42" into an
            // int, and throws for text it cannot convert.
            object value = genericMethodSelect.Invoke(_transaction, new object[] { tableName, Enum.Parse(typeof(eSelectMode), selectMode), Convert.ChangeType(key, keyType) });

            // The single result is serialized as it is, with no wrapping list.
            s = value.SerializeXml();

            return s;
        }

        public string SelectForward(string tableName, Type keyType, Type valueType, string selectMode, int quantity)
        {
            MethodInfo methodSelectForward = (MethodInfo)CachedReflections.GetObject("Transaction/Method/SelectForward");
            MethodInfo genericMethodSelectForward = methodSelectForward.MakeGenericMethod(keyType, valueType);
            // Invoke returns the row sequence as an object; rows are pulled from it only in the
            // loop below.
            var enumerableSelect = genericMethodSelectForward.Invoke(_transaction, new object[] { tableName, Enum.Parse(typeof(eSelectMode), selectMode) });

            Type TableRowType = typeof(TableRow<,>);
            // The list is made as a List of TableRow of the exact key and value types, so its
            // elements have the same type the transaction yields and it serializes with that type.
            Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);

            Type ListType = typeof(List<>);
            Type ListTypeTableRow = ListType.MakeGenericType(TableRowKVType);

            object objList = Activator.CreateInstance(ListTypeTableRow);

            int ct = 0;
            // A quantity of zero or less is raised to 1, so one row comes back when the table has
            // any; with quantity 3 and ten rows, three are copied.
            if (quantity < 1) quantity = 1;
            foreach (var itemTableRow in enumerableSelect as System.Collections.IEnumerable)
            {
                ((System.Collections.IList)objList).Add(itemTableRow);
                ct++;
                // Enumeration stops as soon as quantity rows are copied, so later rows are never
                // read; a shorter sequence simply ends the loop with fewer rows.
                if (ct == quantity)
                    break;
            }

            // A sequence with no rows gives a serialized empty list rather than null.
            return objList.SerializeXml();
        }

        public string SelectForwardStartKey(string tableName, Type keyType, Type valueType, string selectMode, string startKey, int quantity)
        {
            MethodInfo methodSelectForward = (MethodInfo)CachedReflections.GetObject("Transaction/Method/SelectForwardStartKey");
            MethodInfo genericMethodSelectForward = methodSelectForward.MakeGenericMethod(keyType, valueType);
            // Same as SelectForward, except that startKey is converted to keyType and passed as
            // the third argument.
            var enumerableSelect = genericMethodSelectForward.Invoke(_transaction, new object[] { tableName, Enum.Parse(typeof(eSelectMode), selectMode), Convert.ChangeType(startKey, keyType) });

            Type TableRowType = typeof(TableRow<,>);
            Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);

            Type ListType = typeof(List<>);
            Type ListTypeTableRow = ListType.MakeGenericType(TableRowKVType);

            object objList = Activator.CreateInstance(ListTypeTableRow);

            int ct = 0;
            if (quantity < 1) quantity = 1;
            foreach (var itemTableRow in enumerableSelect as System.Collections.IEnumerable)
            {
                ((System.Collections.IList)objList).Add(itemTableRow);
                ct++;
                if (ct == quantity)
                    break;
            }

            return objList.SerializeXml();
        }

        public string SelectForwardStartEndKey(string tableName, Type keyType, Type valueType, string selectMode, string startKey, string endKey, int quantity)
        {
            MethodInfo methodSelectForward = (MethodInfo)CachedReflections.GetObject("Transaction/Method/SelectForwardStartEndKey");
            MethodInfo genericMethodSelectForward = methodSelectForward.MakeGenericMethod(keyType, valueType);
            // Both bounds are converted to keyType and passed in start, end order; the row copying
            // below matches SelectForward.
            var enumerableSelect = genericMethodSelectForward.Invoke(_transaction, new object[] { tableName, Enum.Parse(typeof(eSelectMode), selectMode), Convert.ChangeType(startKey, keyType), Convert.ChangeType(endKey, keyType) });

            Type TableRowType = typeof(TableRow<,>);
            Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);

            Type ListType = typeof(List<>);
            Type ListTypeTableRow = ListType.MakeGenericType(TableRowKVType);

            object objList = Activator.CreateInstance(ListTypeTableRow);

            int ct = 0;
            if (quantity < 1) quantity = 1;
            foreach (var itemTableRow in enumerableSelect as System.Collections.IEnumerable)
            {
                ((System.Collections.IList)objList).Add(itemTableRow);
                ct++;
                if (ct == quantity)
                    break;
            }

            return objList.SerializeXml();
        }

        public string SelectBackward(string tableName, Type keyType, Type valueType, string selectMode, int quantity)
        {
            MethodInfo methodSelectBackward = (MethodInfo)CachedReflections.GetObject("Transaction/Method/SelectBackward");
            MethodInfo genericMethodSelectBackward = methodSelectBackward.MakeGenericMethod(keyType, valueType);
            // Same row copying and quantity limit as SelectForward, over the sequence from the
            // cached SelectBackward method.
            var enumerableSelect = genericMethodSelectBackward.Invoke(_transaction, new object[] { tableName, Enum.Parse(typeof(eSelectMode), selectMode) });

            Type TableRowType = typeof(TableRow<,>);
            Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);

            Type ListType = typeof(List<>);
            Type ListTypeTableRow = ListType.MakeGenericType(TableRowKVType);

            object objList = Activator.CreateInstance(ListTypeTableRow);

            int ct = 0;
            if (quantity < 1) quantity = 1;
            foreach (var itemTableRow in enumerableSelect as System.Collections.IEnumerable)
            {
                ((System.Collections.IList)objList).Add(itemTableRow);
                ct++;
                if (ct == quantity)
                    break;
            }

            return objList.SerializeXml();
        }

        public string SelectBackwardLastKey(string tableName, Type keyType, Type valueType, string selectMode, string lastKey, int quantity)
        {
            MethodInfo methodSelectBackward = (MethodInfo)CachedReflections.GetObject("Transaction/Method/SelectBackwardLastKey");
            MethodInfo genericMethodSelectBackward = methodSelectBackward.MakeGenericMethod(keyType, valueType);
            // lastKey is converted and passed as the only bound.
            var enumerableSelect = genericMethodSelectBackward.Invoke(_transaction, new object[] { tableName, Enum.Parse(typeof(eSelectMode), selectMode), Convert.ChangeType(lastKey, keyType) });

            Type TableRowType = typeof(TableRow<,>);
            Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);

            Type ListType = typeof(List<>);
            Type ListTypeTableRow = ListType.MakeGenericType(TableRowKVType);

            object objList = Activator.CreateInstance(ListTypeTableRow);

            int ct = 0;
            if (quantity < 1) quantity = 1;
            foreach (var itemTableRow in enumerableSelect as System.Collections.IEnumerable)
            {
                ((System.Collections.IList)objList).Add(itemTableRow);
                ct++;
                if (ct == quantity)
                    break;
            }

            return objList.SerializeXml();
        }

        public string SelectBackwardLastFirstKey(string tableName, Type keyType, Type valueType, string selectMode, string lastKey, string firstKey, int quantity)
        {
            MethodInfo methodSelectBackward = (MethodInfo)CachedReflections.GetObject("Transaction/Method/SelectBackwardLastFirstKey");
            MethodInfo genericMethodSelectBackward = methodSelectBackward.MakeGenericMethod(keyType, valueType);
            // Bounds are passed in last, first order, the reverse of SelectForwardStartEndKey's
            // start, end order.
            var enumerableSelect = genericMethodSelectBackward.Invoke(_transaction, new object[] { tableName, Enum.Parse(typeof(eSelectMode), selectMode), Convert.ChangeType(lastKey, keyType), Convert.ChangeType(firstKey, keyType) });

            Type TableRowType = typeof(TableRow<,>);
            Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);

            Type ListType = typeof(List<>);
            Type ListTypeTableRow = ListType.MakeGenericType(TableRowKVType);

            object objList = Activator.CreateInstance(ListTypeTableRow);

            int ct = 0;
            if (quantity < 1) quantity = 1;
            foreach (var itemTableRow in enumerableSelect as System.Collections.IEnumerable)
            {
                ((System.Collections.IList)objList).Add(itemTableRow);
                ct++;
                if (ct == quantity)
                    break;
            }

            return objList.SerializeXml();
        }

        public string Count(string tableName, Type keyType, Type valueType, string selectMode)
        {
            MethodInfo methodSelect = (MethodInfo)CachedReflections.GetObject("Transaction/Method/CountWithPossibleLocking");
            MethodInfo genericMethodSelect = methodSelect.MakeGenericMethod(keyType, valueType);
            // Only the exact, case-sensitive text READ_SYNCHRO sets the flag; any other mode
            // passes false. The count comes back as plain ToString text, not XML.
            return genericMethodSelect.Invoke(_transaction, new object[] { tableName, (selectMode.Equals("READ_SYNCHRO")) ? true : false }).ToString();
        }

        public string MaxRow(string tableName, Type keyType, Type valueType, string selectMode)
        {
            MethodInfo methodSelect = (MethodInfo)CachedReflections.GetObject("Transaction/Method/MaxRowWithPossibleLocking");
            MethodInfo genericMethodSelect = methodSelect.MakeGenericMethod(keyType, valueType);
            // This first call decides whether the table has a row.
            object value = genericMethodSelect.Invoke(_transaction, new object[] { tableName, (selectMode.Equals("READ_SYNCHRO")) ? true : false });

            // With no row, a default-constructed TableRow of the two types is serialized, so
            // callers get XML of the same shape instead of nothing.
            if (value == null)
            {
                Type TableRowType = typeof(TableRow<,>);
                Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);
                object tableRowEmpty = Activator.CreateInstance(TableRowKVType);
                return tableRowEmpty.SerializeXml();
            }

            // The method is invoked again and that second result is serialized.
            return genericMethodSelect.Invoke(_transaction, new object[] { tableName, (selectMode.Equals("READ_SYNCHRO")) ? true : false }).SerializeXml();
        }

        public string MinRow(string tableName, Type keyType, Type valueType, string selectMode)
        {
            MethodInfo methodSelect = (MethodInfo)CachedReflections.GetObject("Transaction/Method/MinRowWithPossibleLocking");
            MethodInfo genericMethodSelect = methodSelect.MakeGenericMethod(keyType, valueType);
            // Same two-step pattern as MaxRow, using the cached MinRowWithPossibleLocking method.
            object value = genericMethodSelect.Invoke(_transaction, new object[] { tableName, (selectMode.Equals("READ_SYNCHRO")) ? true : false });

            if (value == null)
            {
                Type TableRowType = typeof(TableRow<,>);
                Type TableRowKVType = TableRowType.MakeGenericType(keyType, valueType);
                object tableRowEmpty = Activator.CreateInstance(TableRowKVType);
                return tableRowEmpty.SerializeXml();
            }

            return genericMethodSelect.Invoke(_transaction, new object[] { tableName, (selectMode.Equals("READ_SYNCHRO")) ? true : false }).SerializeXml();
        }

        public string GetAllTablesNames()
        {
            // Needs no reflection, because getting the table names is not a generic call.
            return _transaction.GetAllTablesNames().SerializeXml();
        }
    }
}
