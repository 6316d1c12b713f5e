/*
 * Exercises one transaction's writes and reads: inserts, batches, deletes, commit and rollback,
 * and point, range, count and min/max selects. It also checks what a transaction sees of its own
 * uncommitted writes compared with other transactions. Most tests keep a single transaction open
 * across several commits, and Keys reads the committed keys in ascending order after each step.
 * One test skips the engine and writes a table through TransactionsCoordinator directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelvoNor.MTL;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class TransactionTests
    {
        private static List<int> Keys(Transaction tr, string table)
        {
            // READ mode shows only committed rows, so Keys reflects the last commit, not pending
            // writes.
            return tr.SelectForward<int, string>(table, eSelectMode.READ).Select(r => r.Key).ToList();
        }

        [Fact]
        public void Writes_InsertBatchDeleteDeleteAllCommitAndRollback()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            using (var tr = engine.GetTransaction())
            {
                tr.InsertBatch("t", Enumerable.Range(1, 5).ToDictionary(i => i, i => "v" + i));
                // The transaction stays usable after Commit; later steps keep writing and
                // committing through it.
                tr.Commit();
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Keys(tr, "t"));

                tr.Delete<int, string>("t", 2);
                tr.Insert<int, string>("t", 1, "changed");
                // Rollback discards both the delete of key 2 and the new value for key 1, so all
                // five keys and "v1" are back.
                tr.Rollback();
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Keys(tr, "t"));
                Assert.Equal("v1", tr.Select<int, string>("t", eSelectMode.READ, 1).Value);

                tr.Delete<int, string>("t", 2);
                tr.Commit();
                Assert.Equal(new[] { 1, 3, 4, 5 }, Keys(tr, "t"));

                // DeleteAll and the new insert land in one commit, leaving only key 9.
                tr.DeleteAll<int, string>("t");
                tr.Insert<int, string>("t", 9, "v9");
                tr.Commit();
                Assert.Equal(new[] { 9 }, Keys(tr, "t"));
            }
        }

        [Fact]
        public void Writes_OfATransactionDisposedWithoutCommitAreGone()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("t", 1, "one");
                }
                using (var tr = engine.GetTransaction())
                {
                    // With true, Count also counts the transaction's own uncommitted rows, but the
                    // row of the disposed transaction is still absent.
                    Assert.Equal(0UL, tr.Count<int, string>("t", true));
                    // A missing key gives a row whose Value is null, not a null row.
                    Assert.Null(tr.Select<int, string>("t", eSelectMode.READ_SYNCHRO, 1).Value);
                }
            }
        }

        [Fact]
        public void Reads_SelectRangesCountAndMinMax()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            using (var tr = engine.GetTransaction())
            {
                // MaxRow and MinRow on a table with no rows return null.
                Assert.Null(tr.MaxRow<int, string>("t", false));
                Assert.Null(tr.MinRow<int, string>("t", true));

                tr.InsertBatch("t", new[] { -3, 1, 5, 7, 10 }.ToDictionary(i => i, i => "v" + i));
                tr.Commit();

                // The absent row carries the requested key 2 with a null value.
                TableRow<int, string> absent = tr.Select<int, string>("t", eSelectMode.Fast, 2);
                Assert.Equal(2, absent.Key);
                Assert.Null(absent.Value);
                Assert.Equal("v5", tr.Select<int, string>("t", eSelectMode.READ, 5).Value);

                // A start key that is not stored begins at the next higher key: from 0 the keys
                // run 1, 5, 7, 10.
                Assert.Equal(new[] { 1, 5, 7, 10 }, tr.SelectForward<int, string>("t", eSelectMode.READ, 0).Select(r => r.Key));
                // Both bounds are included: 1 to 7 gives 1, 5, 7.
                Assert.Equal(new[] { 1, 5, 7 }, tr.SelectForward<int, string>("t", eSelectMode.Fast, 1, 7).Select(r => r.Key));
                Assert.Equal(new[] { 10, 7, 5, 1, -3 }, tr.SelectBackward<int, string>("t", eSelectMode.READ).Select(r => r.Key));
                // Backward from the absent 6 starts at the next lower key, 5.
                Assert.Equal(new[] { 5, 1, -3 }, tr.SelectBackward<int, string>("t", eSelectMode.READ, 6).Select(r => r.Key));
                // Backward from 7 down to 2 gives 7 and 5 and stops before 1, which lies below the
                // lower bound.
                Assert.Equal(new[] { 7, 5 }, tr.SelectBackward<int, string>("t", eSelectMode.READ_SYNCHRO, 7, 2).Select(r => r.Key));

                Assert.Equal(5UL, tr.Count<int, string>("t"));
                Assert.Equal(10, tr.MaxRow<int, string>("t", false).Key);
                Assert.Equal(-3, tr.MinRow<int, string>("t", true).Key);
            }
        }

        [Fact]
        public void Reads_ABackwardIndexRangeRunsFromTheLastIndexDown()
        {
            var coordinator = new TransactionsCoordinator(MelvoNor.Data.StorageEngine.FromMemory(1 << 20));
            Transaction tr = coordinator.GetTransaction();
            // Get_Table_Write returns the table for writing on the transaction's thread, and
            // assigning through the indexer stores each key with itself as value.
            XTableMTL<string, string> table = coordinator.Get_Table_Write<string, string>("t", tr.ManagedThreadId);
            foreach (string key in new[] { "a", "b", "c", "d" })
            {
                table[key] = key;
            }
            // The bounds are the UTF-8 bytes of the keys. The range runs from "c" down to "b",
            // with both included.
            Assert.Equal(new[] { "c", "b" }, table.Backward(Encoding.UTF8.GetBytes("c"), Encoding.UTF8.GetBytes("b")).Select(r => r.Key));
        }

        [Fact]
        public void Reads_READSeesOnlyCommittedRowsAndREAD_SYNCHROSeesItsOwn()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("t", 1, "one");
                    tr.Commit();
                    Assert.Equal(new[] { 1 }, Keys(tr, "t"));

                    tr.Insert<int, string>("t", 2, "two");
                    // READ does not show the transaction's own pending row 2, while Count with
                    // true and READ_SYNCHRO both do.
                    Assert.Equal(new[] { 1 }, Keys(tr, "t"));
                    Assert.Equal(2UL, tr.Count<int, string>("t", true));
                    Assert.Equal(new[] { 1, 2 }, tr.SelectForward<int, string>("t", eSelectMode.READ_SYNCHRO).Select(r => r.Key));

                    var other = new System.Threading.Thread(() =>
                    {
                        using (var reader = engine.GetTransaction())
                        {
                            // A reader on another thread sees only the committed key 1 and returns
                            // within five seconds, even while table t has a pending write.
                            Assert.Equal(new[] { 1 }, Keys(reader, "t"));
                        }
                    });
                    other.Start();
                    Assert.True(other.Join(5000));

                    tr.Commit();
                    Assert.Equal(new[] { 1, 2 }, Keys(tr, "t"));
                }
            }
        }
    }
}
