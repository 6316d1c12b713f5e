/*
 * Checks how transactions on different threads share tables. A writer waits for a table another
 * transaction holds, and crossed waits end in one deadlock error. A failed registration
 * unregisters the transaction, and stopping the engine wakes a waiting writer. Tables can be
 * registered together only before the first write, a transaction belongs to its creating thread,
 * and a newer transaction on a thread replaces the older one. Most tests pair the main thread with
 * a second Thread and use sleeps, barriers and bounded Join calls to force the order of table
 * requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelvoNor.MTL;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class ThreadTests
    {
        [Fact]
        public void SecondWriterOfATableWaitsUntilTheFirstTransactionIsDisposed()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                bool secondHasWritten = false;
                var second = new Thread(() =>
                {
                    using (var tr = engine.GetTransaction())
                    {
                        tr.Insert<int, string>("t", 2, "two");
                        // The flag is set only after Insert returns, so while it stays false the
                        // second thread is still waiting for table t.
                        secondHasWritten = true;
                        tr.Commit();
                    }
                });
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("t", 1, "one");
                    second.Start();
                    // The pause gives the second thread time to reach its Insert and block before
                    // the flag is checked.
                    Thread.Sleep(300);
                    Assert.False(secondHasWritten);
                    tr.Commit();
                }
                // The second thread only gets table t once the first transaction ends, and both
                // rows are there afterwards.
                Assert.True(second.Join(5000));
                using (var tr = engine.GetTransaction())
                {
                    Assert.Equal(2UL, tr.Count<int, string>("t"));
                }
            }
        }

        [Fact]
        public void CrossedReservations_OneTransactionGetsTheDeadlockAndTheOtherGoesOn()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                var errors = new ConcurrentBag<Exception>();
                // The barrier makes each thread hold its first table before asking for the other,
                // so the two requests always cross.
                var bothHoldATable = new Barrier(2);
                Action<string, string> job = (first, second) =>
                {
                    try
                    {
                        using (var tr = engine.GetTransaction())
                        {
                            tr.Insert<int, string>(first, 1, first);
                            bothHoldATable.SignalAndWait();
                            tr.Insert<int, string>(second, 2, first);
                            tr.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                    }
                };
                var a = new Thread(() => job("t1", "t2"));
                var b = new Thread(() => job("t2", "t1"));
                a.Start();
                b.Start();
                Assert.True(a.Join(10000) && b.Join(10000));

                // Exactly one thread fails, and its message names a deadlock.
                Assert.Contains("deadlock", Assert.Single(errors).Message);
                using (var tr = engine.GetTransaction())
                {
                    // Each table holds a single row, so the failed transaction's first write is
                    // gone. The winner wrote both tables with its own first table's name as value:
                    // if ("t1","t2") wins, both values are "t1".
                    var values = new[] { "t1", "t2" }.Select(t => tr.SelectForward<int, string>(t, eSelectMode.READ).Single().Value).ToList();
                    Assert.Equal(values[0], values[1]);
                }
            }
        }

        [Fact]
        public void AFailedReservationScanUnregistersTheTransaction()
        {
            // The coordinator runs on storage made in memory, without an engine or file.
            var coordinator = new TransactionsCoordinator(MelvoNor.Data.StorageEngine.FromMemory(1 << 20));
            Transaction tr = coordinator.GetTransaction();
            // A null table list makes registration throw with a message containing "Transaction
            // COORD". Afterwards the thread's transaction can no longer register tables.
            Assert.Contains("Transaction COORD", Assert.ThrowsAny<Exception>(() => coordinator.RegisterWriteTablesForTransaction(tr.ManagedThreadId, null)).Message);
            Assert.False(coordinator.IfUserStillCanRegisterMutatableTables(tr.ManagedThreadId, new List<string>()));
        }

        [Fact]
        public void AWriterWaitingForATableThrowsWhenTheEngineStops()
        {
            // The engine is not in a using block because it is disposed midway, while the waiter
            // is blocked on table t.
            var engine = new MelvoNorMTLengine(Temp.File());
            Exception error = null;
            var waiter = new Thread(() =>
            {
                using (var tr = engine.GetTransaction())
                {
                    error = Record.Exception(() => tr.Insert<int, string>("t", 2, "two"));
                }
            });
            using (var tr = engine.GetTransaction())
            {
                tr.Insert<int, string>("t", 1, "one");
                waiter.Start();
                Thread.Sleep(300);
                // The waiter is expected to leave its blocked Insert with an exception rather than
                // hang; the five-second Join checks that it returned.
                engine.Dispose();
            }
            Assert.True(waiter.Join(5000));
            Assert.NotNull(error);
        }

        [Fact]
        public void TablesAreRegisteredInOneStepOnlyBeforeAnyWrite()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                using (var tr = engine.GetTransaction())
                {
                    // Registering both tables in one call before any write lets the writes then go
                    // in any order.
                    tr.RegisterWriteOrSynchroReadTables(new[] { "t1", "t2" });
                    tr.Insert<int, string>("t2", 1, "one");
                    tr.Insert<int, string>("t1", 1, "one");
                    tr.Commit();
                }
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("t1", 2, "two");
                    // Once a write has been made, a further registration call throws.
                    Assert.ThrowsAny<Exception>(() => tr.RegisterWriteOrSynchroReadTables(new[] { "t2" }));
                }
            }
        }

        [Fact]
        public void ATransactionUsedFromAnotherThreadThrows()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            using (var tr = engine.GetTransaction())
            {
                Exception error = null;
                // The transaction was made on the test thread, so using it from another thread
                // fails with the "ONLY FROM ONE THREAD" message.
                var other = new Thread(() => error = Record.Exception(() => tr.Insert<int, string>("t", 1, "one")));
                other.Start();
                other.Join();
                Assert.Contains("ONLY FROM ONE THREAD", error.Message);
            }
        }

        [Fact]
        public void GetTransactionTwiceOnOneThreadLeavesOnlyTheNewerLive()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                Transaction older = engine.GetTransaction();
                older.Insert<int, string>("t", 1, "older");
                using (var newer = engine.GetTransaction())
                {
                    // A second GetTransaction on the same thread makes the older transaction
                    // unusable. Its uncommitted row 1 does not survive, since only key 3 is read
                    // back.
                    Assert.ThrowsAny<Exception>(() => older.Insert<int, string>("t", 2, "older"));
                    older.Dispose();
                    newer.Insert<int, string>("t", 3, "newer");
                    newer.Commit();
                    Assert.Equal(new[] { 3 }, newer.SelectForward<int, string>("t", eSelectMode.READ).Select(r => r.Key));
                }
            }
        }
    }
}
