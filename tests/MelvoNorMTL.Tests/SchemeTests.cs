/*
 * Tests the engine's Scheme, which lists, describes, deletes and configures tables outside
 * transactions. Tables are deleted four ways and the file is reopened, and a descending key map
 * set before first use must order the rows.
 */
using System.Collections.Generic;
using System.Linq;
using MelvoNor.Data;
using MelvoNor.MTL;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class SchemeTests
    {
        [Fact]
        public void TablesAreListedDescribedAndDeletedWithOrWithoutTheirRawFiles()
        {
            string path = Temp.File();
            using (var engine = new MelvoNorMTLengine(path))
            {
                using (var tr = engine.GetTransaction())
                {
                    foreach (string name in new[] { "a", "b", "c", "d" })
                    {
                        tr.Insert<int, string>(name, 1, name);
                    }
                    tr.Commit();
                }
                // Subset lets the list hold names beyond the four user tables.
                Assert.Subset(new HashSet<string>(engine.Scheme.GetAllTablesNames()), new HashSet<string> { "a", "b", "c", "d" });
                // The definition gives the key and value types by CLR type name, key first.
                Assert.Equal(new[] { "System.Int32", "System.String" }, engine.Scheme.GetTableDefinition("a"));
                // An unknown table yields an empty definition rather than an exception.
                Assert.Empty(engine.Scheme.GetTableDefinition("missing"));

                engine.Scheme.DeleteTable("a", false);
                engine.Scheme.DeleteTable("b", true);
                engine.Scheme.DeleteTables(new List<string> { "c" }, false);
                engine.Scheme.DeleteTables(new List<string> { "d" }, true);
                // IF_TableExists serves as the predicate, so none of the four may remain, however
                // it was deleted.
                Assert.DoesNotContain(new[] { "a", "b", "c", "d" }, engine.Scheme.IF_TableExists);
            }

            using (var engine = new MelvoNorMTLengine(path))
            {
                Assert.False(engine.Scheme.IF_TableExists("b"));
                using (var tr = engine.GetTransaction())
                {
                    // Counting through a transaction recreates "b" empty, so it exists afterwards.
                    Assert.Equal(0UL, tr.Count<int, string>("b"));
                }
                Assert.True(engine.Scheme.IF_TableExists("b"));
            }
        }

        [Fact]
        public void TablePropertiesSetBeforeTheTableOpensOrderItsRows()
        {
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                // Set before any transaction opens "s", so this key map governs how its rows are
                // ordered.
                engine.Scheme.SetTableProperties("s", new TableProperties<string, int> { KeyMap = new StringKeyMap(50, SortOrderMap.Descending) });
                using (var tr = engine.GetTransaction())
                {
                    tr.InsertBatch("s", new Dictionary<string, int> { { "a", 1 }, { "ab", 2 }, { "b", 3 } });
                    tr.Commit();
                    // Descending order puts "b" first and "ab" before "a".
                    Assert.Equal(new[] { "b", "ab", "a" }, tr.SelectForward<string, int>("s", eSelectMode.READ).Select(r => r.Key));
                }
            }
        }
    }
}
