/*
 * Tests the distributed transaction coordinator, which commits transactions from several engines
 * together and keeps its own engine file. Its database must be created before a joint commit and
 * disposed afterwards; once disposed, it refuses commits. The tests check that every participant's
 * rows land, that one failing participant leaves the others at their prior state with no failure
 * recorded, and that a header left in the coordinator makes the next engine start roll a table
 * back and list the id as failed.
 */
using System;
using System.Linq;
using MelvoNor.MTL;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class DistributedTests
    {
        /// <summary>
        /// Reads every value of a table in forward key order through a fresh transaction.
        /// </summary>
        private static string[] Values(MelvoNorMTLengine engine, string table)
        {
            using (var tr = engine.GetTransaction())
            {
                return tr.SelectForward<int, string>(table, eSelectMode.READ).Select(r => r.Value).ToArray();
            }
        }

        [Fact]
        public void CommitDistributedTransactions_CommitsTheTablesOfEveryEngine()
        {
            DistributedTransactionCoordinator.CreateDistributedTransactionsDb(Temp.File());
            using (var first = new MelvoNorMTLengine(Temp.File()))
            using (var second = new MelvoNorMTLengine(Temp.File()))
            {
                // Opening and disposing a third engine must still leave a failed-transactions
                // list; that it is empty is checked after the commit.
                new MelvoNorMTLengine(Temp.File()).Dispose();
                Assert.NotNull(DistributedTransactionCoordinator.GetFailedTransactionsList());

                using (var tr1 = first.GetTransaction())
                using (var tr2 = second.GetTransaction())
                {
                    tr1.Insert<int, string>("t", 1, "first");
                    tr2.Insert<int, string>("t", 1, "second");
                    // Both transactions commit through the coordinator in one call; neither calls
                    // Commit itself.
                    DistributedTransactionCoordinator.CommitDistributedTransactions(tr1, tr2);
                }
                Assert.Equal(new[] { "first" }, Values(first, "t"));
                Assert.Equal(new[] { "second" }, Values(second, "t"));
                Assert.Empty(DistributedTransactionCoordinator.GetFailedTransactionsList());

                using (var tr = first.GetTransaction())
                {
                    tr.Insert<int, string>("t", 2, "alone");
                    // A single participant commits like a plain commit, appending key 2 after key
                    // 1.
                    DistributedTransactionCoordinator.CommitDistributedTransactions(tr);
                }
                Assert.Equal(new[] { "first", "alone" }, Values(first, "t"));

                DistributedTransactionCoordinator.DisposeDistributedTransactionDb();
                using (var tr = first.GetTransaction())
                {
                    Assert.Contains("not supplied", Assert.ThrowsAny<Exception>(() => DistributedTransactionCoordinator.CommitDistributedTransactions(tr)).Message);
                }
            }
        }

        [Fact]
        public void AFailingParticipantRollsBackTheStartedOnes()
        {
            DistributedTransactionCoordinator.CreateDistributedTransactionsDb(Temp.File());
            using (var first = new MelvoNorMTLengine(Temp.File()))
            using (var small = new MelvoNorMTLengine(64 * 1024))
            {
                using (var tr = first.GetTransaction())
                {
                    tr.Insert<int, string>("t", 1, "before");
                    tr.Commit();
                }
                using (var tr1 = first.GetTransaction())
                using (var tr2 = small.GetTransaction())
                {
                    tr1.Insert<int, string>("t", 1, "after");
                    tr1.Insert<int, string>("t", 2, "after");
                    tr2.Insert<int, string>("t", 1, new string('x', 128 * 1024));
                    Assert.ThrowsAny<Exception>(() => DistributedTransactionCoordinator.CommitDistributedTransactions(tr1, tr2));
                }
                // Both changes to the first engine were undone, and the failure leaves no id
                // behind.
                Assert.Equal(new[] { "before" }, Values(first, "t"));
                Assert.Empty(DistributedTransactionCoordinator.GetFailedTransactionsList());
            }
            DistributedTransactionCoordinator.DisposeDistributedTransactionDb();
        }

        [Fact]
        public void AnEngineStartRestoresTheTablesOfACommitWhoseHeaderStayed()
        {
            string coordinatorPath = Temp.File();
            string path = Temp.File();
            MelvoNorMTLengine coordinator = DistributedTransactionCoordinator.CreateDistributedTransactionsDb(coordinatorPath);
            // The same id links the coordinator's header row and the participant's started commit.
            long id = DistributedTransactionCoordinator.GetDistributedTransactionId;
            using (var engine = new MelvoNorMTLengine(path))
            {
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("t", 1, "before");
                    tr.Commit();
                }
                using (var tr = coordinator.GetTransaction())
                {
                    // Writing the header row directly, with no completion after it, leaves the
                    // coordinator as if a commit had stopped right after storing its header.
                    tr.Insert<long, byte>("@sys_dstTranHeader", id, 1);
                    tr.Commit();
                }
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("t", 1, "after");
                    tr.Insert<int, string>("t", 2, "after");
                    // Only the start phase runs, so the new rows show at once while the old ones
                    // can still be restored.
                    tr.TransactionDistributedSupport.DistributedCommitStart(id);
                }
                Assert.Equal(new[] { "after", "after" }, Values(engine, "t"));
            }
            coordinator.Dispose();

            // Reopening the coordinator finds the header and lists its id as failed.
            DistributedTransactionCoordinator.CreateDistributedTransactionsDb(coordinatorPath);
            Assert.Equal(new[] { id }, DistributedTransactionCoordinator.GetFailedTransactionsList());
            using (var engine = new MelvoNorMTLengine(path))
            {
                // Starting the engine again restores "before" and must leave no table whose name
                // starts with "@sys_trs_".
                Assert.Equal(new[] { "before" }, Values(engine, "t"));
                Assert.DoesNotContain(engine.Scheme.GetAllTablesNames(), r => r.StartsWith("@sys_trs_"));
                DistributedTransactionCoordinator.DeleteFailedTransactionsRecords();
                Assert.Empty(DistributedTransactionCoordinator.GetFailedTransactionsList());
            }
            DistributedTransactionCoordinator.DisposeDistributedTransactionDb();
        }
    }
}
