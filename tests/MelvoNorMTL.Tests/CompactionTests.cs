/*
 * Runs the table compactor against real and in-memory engines and checks what it reports. Each
 * test installs a static result hook through WithResults, drives commits until the compactor
 * reports on a table, then checks the reported sizes, record count or exception and the rows read
 * back, sometimes after reopening the file. Two further tests cover the schema comparer used in
 * hash sets and the byte form of the compaction state and header.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelvoNor.MTL;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class CompactionTests
    {
        /// <summary>
        /// Takes results in arrival order and discards those for other tables. It gives up only
        /// when no result at all arrives within 20 seconds, so results for other tables keep it
        /// waiting.
        /// </summary>
        private static TableCompactingResult WaitForResult(BlockingCollection<TableCompactingResult> results, string tableName)
        {
            TableCompactingResult result;
            while (results.TryTake(out result, 20000))
            {
                if (result.RealTableName == tableName)
                {
                    return result;
                }
            }
            throw new TimeoutException("no compaction result for " + tableName);
        }

        /// <summary>
        /// The collector is a static hook on the compactor, so finally resets it to null even when
        /// an assertion throws; otherwise a later test's results would keep landing in this queue.
        /// </summary>
        private static void WithResults(Action<BlockingCollection<TableCompactingResult>> test)
        {
            var results = new BlockingCollection<TableCompactingResult>();
            RalranorTablesCompactor.TablesCompactingResultCollector = r => results.Add(r);
            try
            {
                test(results);
            }
            finally
            {
                RalranorTablesCompactor.TablesCompactingResultCollector = null;
            }
        }

        [Fact]
        public void AWastefulTableIsCompactedAfterEnoughModifications()
        {
            WithResults(results =>
            {
                string path = Temp.File();
                using (var engine = new MelvoNorMTLengine(path))
                {
                    using (var tr = engine.GetTransaction())
                    {
                        // Ten commits each rewrite the same ten keys with 201-character values,
                        // leaving space held by earlier versions for the compactor to reclaim.
                        for (int round = 0; round < 10; round++)
                        {
                            tr.InsertBatch("wasteful", Enumerable.Range(1, 10).ToDictionary(i => i, i => new string('w', 200) + round));
                            tr.Commit();
                        }
                    }
                    TableCompactingResult compacted = WaitForResult(results, "wasteful");
                    Assert.True(compacted.Compacted, compacted.CompacterException?.ToString());
                    // The sizes are compared only for order, so any shrinkage passes.
                    Assert.True(compacted.RFS_After < compacted.RFS_Before);
                    Assert.Equal(10UL, compacted.RecordsCount);
                    Assert.Contains("wasteful", engine.Scheme.GetAllTablesNames());
                }

                // Reopening shows all ten rows survived compaction with their last-round values,
                // each ending in "w9" from round 9.
                using (var engine = new MelvoNorMTLengine(path))
                using (var tr = engine.GetTransaction())
                {
                    Assert.Equal(10, tr.SelectForward<int, string>("wasteful", eSelectMode.READ).Count(r => r.Value.EndsWith("w9")));
                }
            });
        }

        [Fact]
        public void ALeanTableIsLeftAloneAndTheEngineOpensAgain()
        {
            WithResults(results =>
            {
                string path = Temp.File();
                using (var engine = new MelvoNorMTLengine(path))
                using (var tr = engine.GetTransaction())
                {
                    // One commit of 100 distinct keys leaves nothing to reclaim, so the result for
                    // "lean" must report no compaction.
                    tr.InsertBatch("lean", Enumerable.Range(1, 100).ToDictionary(i => i, i => "row" + i));
                    tr.Commit();
                    Assert.False(WaitForResult(results, "lean").Compacted);
                }

                using (var engine = new MelvoNorMTLengine(path))
                using (var tr = engine.GetTransaction())
                {
                    Assert.Equal(100UL, tr.Count<int, string>("lean"));
                }
            });
        }

        [Fact]
        public void ACompactionAfterAFailedOneCopiesOnlyTheRowsTheTableHoldsNow()
        {
            WithResults(results =>
            {
                using (var engine = new MelvoNorMTLengine(200 * 1024))
                {
                    // Gives each unit of work its own transaction and commit, so every call is a
                    // separate commit.
                    Action<Action<Transaction>> committed = work =>
                    {
                        using (var tr = engine.GetTransaction())
                        {
                            work(tr);
                            tr.Commit();
                        }
                    };
                    // The 4000-character "spare" row holds space that deleting its table frees
                    // later.
                    committed(tr => tr.Insert<int, string>("spare", 1, new string('s', 4000)));
                    for (int round = 0; round < 9; round++)
                    {
                        committed(tr => tr.InsertBatch("t", Enumerable.Range(1, 10).ToDictionary(i => i, i => new string('t', 1000))));
                    }
                    // Filler rows are committed until the 200 * 1024 quota refuses one; that
                    // exception ends the loop with the store nearly full.
                    Assert.ThrowsAny<Exception>(() =>
                    {
                        for (int i = 0; i < 1000; i++)
                        {
                            committed(tr => tr.Insert<int, string>("filler", i, new string('f', 1000)));
                        }
                    });
                    engine.Scheme.DeleteTable("spare", true);
                    using (var tr = engine.GetTransaction())
                    {
                        tr.InsertBatch("t", Enumerable.Range(1, 10).ToDictionary(i => i, i => "x"));
                    }
                    // With space still short, the first compaction of "t" must fail and report its
                    // exception.
                    Assert.NotNull(WaitForResult(results, "t").CompacterException);

                    engine.Scheme.DeleteTable("filler", true);
                    committed(tr =>
                    {
                        // Deletes keys 1 to 5, then rewrites keys 6 to 10 again and again: i = 5
                        // gives key 6 + 0 = 6, i = 9 gives 6 + 4 = 10, and i = 99 writes key 10
                        // once more with "x99".
                        for (int i = 0; i < 100; i++)
                        {
                            if (i < 5)
                            {
                                tr.Delete<int, string>("t", i + 1);
                            }
                            else
                            {
                                tr.Insert<int, string>("t", 6 + i % 5, "x" + i);
                            }
                        }
                    });
                    TableCompactingResult compacted = WaitForResult(results, "t");
                    Assert.True(compacted.Compacted, compacted.CompacterException?.ToString());
                    using (var tr = engine.GetTransaction())
                    {
                        // The retry may carry over only the rows "t" holds now, so deleted keys 1
                        // to 5 must not come back.
                        Assert.Equal(new[] { 6, 7, 8, 9, 10 }, tr.SelectForward<int, string>("t", eSelectMode.READ).Select(r => r.Key));
                    }
                }
            });
        }

        [Fact]
        public void TheQueuesSchemaComparerHashesTheNameItCompares()
        {
            // Two schemas with the same TableName but different CompactedInfoPointer must collapse
            // to one set entry, which needs the hash to depend on the name as equality does.
            var comparer = new RalranorTablesSchema.CompareUserTableSchema();
            Assert.Single(new HashSet<UserTableSchema>(new[] { new UserTableSchema { TableName = "t", CompactedInfoPointer = 1 }, new UserTableSchema { TableName = "t", CompactedInfoPointer = 2 } }, comparer));
        }

        [Fact]
        public void CompactionStateAndHeaderRoundTripThroughTheirByteForms()
        {
            // The two handles are distinct values, so a swap between them would fail the
            // comparison.
            var state = new TableCompactingState { ActiveTable = 1, CompactingState = TableCompactingState.eState.DATA_IS_COPIED, Table0handle = 5, Table1handle = 9, LastCompactionWasMade = new DateTime(2020, 5, 6) };
            TableCompactingState stateBack = TableCompactingState.GetTableCompactingStateFromByteArray(TableCompactingState.GetStateAsByteArray(state));
            Assert.Equal(new object[] { 1, TableCompactingState.eState.DATA_IS_COPIED, 5UL, 9UL, new DateTime(2020, 5, 6) },
                new object[] { stateBack.ActiveTable, stateBack.CompactingState, stateBack.Table0handle, stateBack.Table1handle, stateBack.LastCompactionWasMade });

            // The name holds a semicolon, so the byte form must keep a name with that character
            // intact.
            var header = new TablesCompactorHeader { CompactionIsStarted = true, PositionOfCompactionElement = 320, OriginalUserTableName = "a;b" };
            TablesCompactorHeader headerBack = TablesCompactorHeader.GetCompactorHeaderFromByteArray(TablesCompactorHeader.GetCompactorHeaderAsByteArray(header));
            Assert.Equal(new object[] { true, 320UL, "a;b" }, new object[] { headerBack.CompactionIsStarted, headerBack.PositionOfCompactionElement, headerBack.OriginalUserTableName });
        }
    }
}
