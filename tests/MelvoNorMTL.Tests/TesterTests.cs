/*
 * Drives the tester and example programs, MelvoNorMTL_TestManager, the car table helpers and
 * Example.Program, and checks their console output and row counts. Output swaps the console writer
 * to capture printed lines. The tests then compare those lines, or the rows read back through a
 * transaction, with the expected values. Each test opens its own engine on a fresh temp file and
 * disposes it through the manager's Engine or a using block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MelvoNor.MTL;
using RALRANOR_wpf_tester;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class TesterTests
    {
        /// <summary>
        /// The original writer is put back in finally, so a throwing action cannot leave the
        /// console redirected for later tests. Empty entries are dropped, so blank lines are not
        /// counted.
        /// </summary>
        private static string[] Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void InsertBatchThenSelectAllPrintsEveryRowAndSelectOfZeroPrintsTwenty()
        {
            var manager = new MelvoNorMTL_TestManager(Temp.File());
            // The path constructor builds its own engine; disposing manager.Engine closes it when
            // the test ends.
            using (manager.Engine)
            {
                // The test expects 30 rows from the arguments 10 and 3. The last printed row is
                // key 30 with value "30_value", keys rising to 30.
                manager.InsertBatch_LongString("ls", "value", 10, 3, 1, false, false, false);
                string[] all = Output(() => manager.Select_READ_AllFromTable<long, string>("ls"));
                Assert.Equal(30, all.Length);
                Assert.EndsWith("K: 30; V: 30_value", all.Last());
                // The test expects 20 printed lines when the argument is 0.
                Assert.Equal(20, Output(() => manager.Select_READ_FromTable<long, string>("ls", 0)).Length);
            }
        }

        [Fact]
        public void SequentialAndRandomInsertsReturnTheRowCount()
        {
            var manager = new MelvoNorMTL_TestManager(Temp.File());
            using (manager.Engine)
            {
                // The returned numbers are the table's size after the call: 20 after the first
                // call, then 25 after five more rows go into the same "seq" table.
                Assert.Equal(20UL, manager.Insert_Sequential_LongKey_RandomByteValues(-1, "seq", 10, false, false));
                Assert.Equal(25UL, manager.Insert_Sequential_LongKey_RandomByteValues(5, "seq", 10, true, true));
                Assert.Equal(50UL, manager.Insert_Random_ByteKey_RandomByteValues(50, 16, 10, "rnd", false, false));
            }
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                // This constructor wraps an engine made elsewhere, so the outer using, not the
                // manager, disposes it.
                var managerOverEngine = new MelvoNorMTL_TestManager(engine);
                Assert.Equal(3UL, managerOverEngine.Insert_Sequential_LongKey_RandomByteValues(3, "seq", 10, true, false));
                Assert.Equal(3UL, managerOverEngine.Insert_Random_ByteKey_RandomByteValues(3, 16, 10, "rnd", true, false));
            }
        }

        [Fact]
        public void EmptyTablesAreMadeAndListed()
        {
            var manager = new MelvoNorMTL_TestManager(Temp.File());
            using (manager.Engine)
            {
                Output(() => manager.CREATE_EMPTY_TABLES(3, "empty", true));
                // Assert.Subset takes the superset first, so the three created names must all be
                // among the printed lines, and other printed lines are allowed.
                Assert.Subset(Output(() => manager.SCHEMA_GetTableNames()).ToHashSet(), new[] { "empty0", "empty1", "empty2" }.ToHashSet());
            }
        }

        [Fact]
        public void TwoInsertsStartedInThreadsBothLand()
        {
            var manager = new MelvoNorMTL_TestManager(Temp.File());
            using (manager.Engine)
            using (var done = new CountdownEvent(2))
            {
                foreach (string table in new[] { "first", "second" })
                {
                    // Each foreach iteration has its own table variable, so the two closures
                    // insert into "first" and "second" rather than both into the last name. Each
                    // closure signals the countdown when its batch is done.
                    manager.StartActionInThread(() =>
                    {
                        manager.InsertBatch_LongString(table, table, 50, 4, 1, false, false, false);
                        done.Signal();
                    });
                }
                // The ten-second wait keeps a hung thread from stalling the test forever.
                Assert.True(done.Wait(10000));
                using (Transaction tr = manager.Engine.GetTransaction())
                {
                    // The test expects 200 rows in each table from the arguments 50 and 4.
                    Assert.Equal(new[] { 200UL, 200UL }, new[] { tr.Count<long, string>("first"), tr.Count<long, string>("second") });
                }
            }
        }

        [Fact]
        public void CarSupportChangesTheCarTableAndKeepsTheLicencePlateIndexInStep()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                var initial = new TestCarTableSupport_Initial(engine);
                // On an empty Car table, update and delete each print exactly one line saying
                // there is no car.
                Assert.Contains("no car", Assert.Single(Output(initial.UpdateCar)));
                Assert.Contains("no car", Assert.Single(Output(initial.DeleteCar)));
                Output(() =>
                {
                    initial.InsertCar();
                    initial.InsertCar();
                    initial.UpdateCar();
                });
                using (Transaction tr = engine.GetTransaction())
                {
                    // After two inserts and one update, car 1 keeps mileage 0 and car 2 has 1000.
                    Assert.Equal(new[] { "1 LP-1 0", "2 LP-2 1000" },
                        tr.SelectForward<int, Car>("Car", eSelectMode.READ).Select(r => r.Key + " " + r.Value.LicencePlate + " " + r.Value.Mileage));
                }
                Output(initial.DeleteCar);

                var withIndex = new TestCarTableSupport_AfterAddingNewIndex(engine);
                Output(() =>
                {
                    withIndex.InsertCar();
                    withIndex.UpdateCar();
                    withIndex.InsertCar();
                    withIndex.DeleteCar();
                });
                using (Transaction tr = engine.GetTransaction())
                {
                    Assert.Equal(new[] { 1, 2 }, tr.SelectForward<int, Car>("Car", eSelectMode.READ).Select(r => r.Key));
                    Assert.Equal(1000, tr.Select<int, Car>("Car", eSelectMode.READ, 2).Value.Mileage);
                    // Car_LicencePlate maps a plate to a car key. Only "LP-2 2" is left, so the
                    // delete must also remove the deleted car's index row.
                    Assert.Equal(new[] { "LP-2 2" }, tr.SelectForward<string, int>("Car_LicencePlate", eSelectMode.READ).Select(r => r.Key + " " + r.Value));
                }
            }
        }

        [Fact]
        public void ExampleRunTwiceOnOneFileListsTheRowsOfBothRuns()
        {
            string path = Temp.File();
            // Both runs use the same file, so the second run's listing starts with the row the
            // first run stored.
            Output(() => MelvoNorMTL.Example.Program.Main(new[] { path, "a=1" }));
            string[] second = Output(() => MelvoNorMTL.Example.Program.Main(new[] { path, "b=2" }));
            Assert.Equal("a = 1", second[0]);
            Assert.Equal("b = 2", second[1]);
            Assert.Contains("Example", second[2]);
        }
    }
}
