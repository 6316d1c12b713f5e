using System;
using System.Collections.Concurrent;
using System.Linq;
using MelvoNor.MTL;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class CompactionTests
    {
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
                        for (int round = 0; round < 10; round++)
                        {
                            tr.InsertBatch("wasteful", Enumerable.Range(1, 10).ToDictionary(i => i, i => new string('w', 200) + round));
                            tr.Commit();
                        }
                    }
                    TableCompactingResult compacted = WaitForResult(results, "wasteful");
                    Assert.True(compacted.Compacted, compacted.CompacterException?.ToString());
                    Assert.True(compacted.RFS_After < compacted.RFS_Before);
                    Assert.Equal(10UL, compacted.RecordsCount);
                    Assert.Contains("wasteful", engine.Scheme.GetAllTablesNames());
                }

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
        public void CompactionStateAndHeaderRoundTripThroughTheirByteForms()
        {
            var state = new TableCompactingState { ActiveTable = 1, CompactingState = TableCompactingState.eState.DATA_IS_COPIED, Table0handle = 5, Table1handle = 9, LastCompactionWasMade = new DateTime(2020, 5, 6) };
            TableCompactingState stateBack = TableCompactingState.GetTableCompactingStateFromByteArray(TableCompactingState.GetStateAsByteArray(state));
            Assert.Equal(new object[] { 1, TableCompactingState.eState.DATA_IS_COPIED, 5UL, 9UL, new DateTime(2020, 5, 6) },
                new object[] { stateBack.ActiveTable, stateBack.CompactingState, stateBack.Table0handle, stateBack.Table1handle, stateBack.LastCompactionWasMade });

            var header = new TablesCompactorHeader { CompactionIsStarted = true, PositionOfCompactionElement = 320, OriginalUserTableName = "a;b" };
            TablesCompactorHeader headerBack = TablesCompactorHeader.GetCompactorHeaderFromByteArray(TablesCompactorHeader.GetCompactorHeaderAsByteArray(header));
            Assert.Equal(new object[] { true, 320UL, "a;b" }, new object[] { headerBack.CompactionIsStarted, headerBack.PositionOfCompactionElement, headerBack.OriginalUserTableName });
        }
    }
}
