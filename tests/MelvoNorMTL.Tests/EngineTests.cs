/*
 * Checks the three ways to open an engine: on a file path, in memory with a byte quota, and as
 * numbered volume files in a folder with a volume size. The file-backed tests reopen the same path
 * to show that committed rows persist.
 */
using System.IO;
using System.Linq;
using MelvoNor.MTL;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class EngineTests
    {
        [Fact]
        public void FileEngine_KeepsCommittedRowsAfterReopen()
        {
            string path = Temp.File();
            using (var engine = new MelvoNorMTLengine(path))
            using (var tr = engine.GetTransaction())
            {
                tr.Insert<int, string>("t", 1, "one");
                tr.Insert<int, string>("t", 2, "two");
                tr.Commit();
                // Inserted after the last Commit and never committed, this row must be gone after
                // reopening.
                tr.Insert<int, string>("t", 3, "uncommitted");
            }

            using (var engine = new MelvoNorMTLengine(path))
            using (var tr = engine.GetTransaction())
            {
                Assert.Equal(new[] { "one", "two" }, tr.SelectForward<int, string>("t", eSelectMode.READ).Select(r => r.Value));
            }
        }

        [Fact]
        public void MemoryEngine_WorksWithinItsQuotaAndRefusesACommitPastIt()
        {
            using (var engine = new MelvoNorMTLengine(64 * 1024))
            using (var tr = engine.GetTransaction())
            {
                tr.Insert<int, string>("t", 1, "one");
                tr.Commit();
                // The transaction stays usable after Commit and reads the committed row back.
                Assert.Equal("one", tr.Select<int, string>("t", eSelectMode.READ, 1).Value);

                tr.Insert<int, byte[]>("big", 1, new byte[128 * 1024]);
                // A 128 * 1024-byte value cannot fit the 64 * 1024 quota, so the commit throws,
                // not the insert.
                Assert.ThrowsAny<System.Exception>(() => tr.Commit());
            }
        }

        [Fact]
        public void VolumeEngine_AddsVolumesPastTheSizeAndReadsThemAllAgain()
        {
            string folder = Temp.Folder();
            using (var engine = new MelvoNorMTLengine(folder, "db", "vol", 4096))
            using (var tr = engine.GetTransaction())
            {
                // Twenty commits of 500-byte values outgrow the 4096-byte volume size, so at least
                // a second volume file, db.00001.vol, must appear.
                for (int i = 0; i < 20; i++)
                {
                    tr.Insert<int, byte[]>("t", i, new byte[500]);
                    tr.Commit();
                }
            }
            Assert.True(File.Exists(Path.Combine(folder, "db.00001.vol")));

            using (var engine = new MelvoNorMTLengine(folder, "db", "vol", 4096))
            using (var tr = engine.GetTransaction())
            {
                Assert.Equal(20UL, tr.Count<int, byte[]>("t"));
            }
        }
    }
}
