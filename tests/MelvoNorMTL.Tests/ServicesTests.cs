/*
 * Tests the engine's add-on services: the transaction log, remote commands through the shared
 * engine registry, backup and restore, and the file logger. Each test builds engines on fresh temp
 * files. Each test then checks the output the service writes or returns as text: the log file, XML
 * answers, the restored rows or the logger's file. The remote-command test registers its engine
 * under a name and removes it at the end. Other tests can then reuse the static registry cleanly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MelvoNor.MTL;
using MelvoNor.MTL.Utils.Files;
using RALRANOR_wpf_tester;
using Xunit;

namespace MelvoNorMTL.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// FileShare.ReadWrite lets this read succeed while another handle, such as the still-open
        /// transaction log or logger, keeps the file open for writing.
        /// </summary>
        private static string Read(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void TransactionLog_HoldsInsertsDeletesAndCommits()
        {
            string folder = Temp.Folder();
            using (var log = new EngineTransactionsLog(new EngineTransactionsLogSetup { LogFilesFolderName = folder, LogFileBaseName = "tr.log" }))
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                // The log is attached before any transaction is taken, so every operation of the
                // transaction below is recorded.
                engine.TransactionLog = log;
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("logged", 41, "v41");
                    tr.InsertBatch("logged", new Dictionary<int, string> { { 42, "v42" } });
                    tr.Delete<int, string>("logged", 41);
                    tr.Commit();
                }
                // The read happens inside the log's using block, while the log still holds the
                // file, which is why Read opens it with shared access.
                string text = Read(Path.Combine(folder, "tr.log"));
                // Splitting on the opening tag and skipping the first piece drops the text before
                // the first entry. Each remaining piece is cut at its next '<', so
                // "INSERT</Transaction…" yields "INSERT". The single-entry InsertBatch shows up as
                // one INSERT between the plain insert and the delete.
                Assert.Equal(new[] { "INSERT", "INSERT", "DELETE", "COMMIT" },
                    text.Split("<TransactionOperationType>").Skip(1).Select(r => r.Substring(0, r.IndexOf('<'))));
                Assert.Contains("<TableName>logged</TableName>", text);
                Assert.Contains(">42</Key>", text);
            }
        }

        [Fact]
        public void RemoteCommands_AnswerWithTheRowsAsXml()
        {
            var engine = new MelvoNorMTLengine(Temp.File());
            // The engine is reached through this name, since every RemoteCommand below is
            // addressed by EngineName.
            Engines.AddEngine("remote", engine);
            Assert.Same(engine, Engines.GetEngine("remote"));
            using (var tr = engine.GetTransaction())
            {
                tr.InsertBatch("r", Enumerable.Range(1, 5).ToDictionary(i => (long)i, i => "v" + i));
                tr.Commit();
            }
            // The first four fields are the table name, key type, value type and select mode, and
            // the command's own arguments follow. In the expected answers the last number acts as
            // a row limit: SELECTFORWARD with 2 yields v1 v2, and SELECTBACKWARD with 1 yields
            // only v5.
            string head = "r;System.Int64;System.String;READ;";
            var expected = new Dictionary<string, string>
            {
                { "SELECT", head + "3" },
                { "SELECTFORWARD", head + "2" },
                { "SELECTFORWARDSTARTKEY", head + "4;5" },
                { "SELECTFORWARDSTARTENDKEY", head + "2;3;9" },
                { "SELECTBACKWARD", head + "1" },
                { "SELECTBACKWARDLASTKEY", head + "4;1" },
                { "SELECTBACKWARDLASTFIRSTKEY", head + "3;2;9" },
                { "COUNT", head },
                { "MAXROW", head },
                { "MINROW", head },
                { "GETALLTABLESNAMES", "" }
            };
            // Commands are sent in lower case, so the test expects matching to ignore case. Split
            // keeps empty fields: head ends with ';', so COUNT, MAXROW and MINROW get a trailing
            // empty parameter, and GETALLTABLESNAMES gets one empty parameter.
            var answers = expected.ToDictionary(r => r.Key, r => Engines._RMQC.ExecuteCommand(new RemoteCommand { EngineName = "remote", Command = r.Key.ToLower(), Parameters = r.Value.Split(';') }));

            string[] commands = { "SELECT", "SELECTFORWARD", "SELECTFORWARDSTARTKEY", "SELECTFORWARDSTARTENDKEY", "SELECTBACKWARD", "SELECTBACKWARDLASTKEY", "SELECTBACKWARDLASTFIRSTKEY", "MAXROW", "MINROW" };
            // The same cut-at-next-tag extraction as the log test, applied to <Value> elements and
            // joined with spaces. Backward commands answer in descending key order, so the range 3
            // down to 2 gives "v3 v2".
            Assert.Equal(new[] { "v3", "v1 v2", "v4 v5", "v2 v3", "v5", "v4", "v3 v2", "v5", "v1" },
                commands.Select(c => string.Join(" ", answers[c].Split("<Value>").Skip(1).Select(r => r.Substring(0, r.IndexOf('<'))))));
            Assert.Contains("<string>r</string>", answers["GETALLTABLESNAMES"]);
            // A single COUNT answer is the bare number, while the batched answer below wraps it as
            // <string>5</string>.
            Assert.Equal("5", answers["COUNT"]);

            // An unknown engine name is answered with a marker string followed by that name, not
            // with an exception.
            Assert.Equal("@@engineNotFound@@nowhere", Engines._RMQC.ExecuteCommand(new RemoteCommand { EngineName = "nowhere", Command = "COUNT" }));
            // ExecuteCommands answers a list of commands in one string. The unknown DROP yields
            // its marker while the COUNT beside it is still answered.
            string both = Engines._RMQC.ExecuteCommands(new List<RemoteCommand>
            {
                new RemoteCommand { EngineName = "remote", Command = "COUNT", Parameters = head.Split(';') },
                new RemoteCommand { EngineName = "remote", Command = "DROP", Parameters = new string[0] }
            });
            Assert.Contains("<string>5</string>", both);
            Assert.Contains("@@unrecognizedCommand@@", both);
            // The writer thread below must finish within five seconds, so this READ_SYNCHRO count
            // must not leave table r blocked for a later writer.
            Engines._RMQC.ExecuteCommands(new List<RemoteCommand> { new RemoteCommand { EngineName = "remote", Command = "COUNT", Parameters = "r;System.Int64;System.String;READ_SYNCHRO".Split(';') } });
            var writer = new Thread(() =>
            {
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<long, string>("r", 6, "v6");
                    tr.Commit();
                }
            });
            writer.Start();
            Assert.True(writer.Join(5000));

            // After removal the registry no longer finds the name, and the removed engine hands
            // out no more transactions.
            Engines.RemoveEngine("remote");
            Assert.Null(Engines.GetEngine("remote"));
            Assert.Null(engine.GetTransaction());
        }

        [Fact]
        public void Backup_RestoresTheTablesIntoANewEngine()
        {
            string backupPath = Path.Combine(Temp.Folder(), "backup.bin");
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                using (var tr = engine.GetTransaction())
                {
                    tr.Insert<int, string>("a", 1, "a1");
                    tr.Insert<int, string>("a", 2, "a2");
                    tr.Insert<string, long>("b", "k", 7);
                    tr.Insert<int, Car>("c", 1, new Car { LicencePlate = "LP-1" });
                    tr.Commit();
                }
                // The backup is taken inside the using block, before the engine is disposed.
                engine.Backup(backupPath).StartBackup();
            }
            using (var engine = new MelvoNorMTLengine(Temp.File()))
            {
                // The restore goes into an engine on a different fresh file. All three tables come
                // back with their key and value types: an int/string table, a string/long table
                // and one holding Car objects.
                engine.Backup(backupPath).RestoreBackup();
                using (var tr = engine.GetTransaction())
                {
                    Assert.Equal(new[] { "a1", "a2" }, tr.SelectForward<int, string>("a", eSelectMode.READ).Select(r => r.Value));
                    Assert.Equal(7L, tr.Select<string, long>("b", eSelectMode.READ, "k").Value);
                    Assert.Equal("LP-1", tr.Select<int, Car>("c", eSelectMode.READ, 1).Value.LicencePlate);
                }
            }
        }

        [Fact]
        public void FileLogger_WritesItsTextIntoTheActivatedFile()
        {
            string path = Path.Combine(Temp.Folder(), "stat.csv");
            FileLogger.ActivateFileLogger(path);
            // The true argument puts a line break after "ascii". The UTF-8 text and the raw bytes
            // follow with no separator, giving "ascii\r\ngrüß;raw".
            FileLogger.WriteToFileLoggerAscii("ascii", true);
            FileLogger.WriteToFileLoggerUTF8("grüß");
            FileLogger.WriteToFileLogger(Encoding.ASCII.GetBytes(";raw"));
            // Another file is activated before the first is read, and the test expects all three
            // writes to be in the first file by then.
            FileLogger.ActivateFileLogger(Path.Combine(Temp.Folder(), "next.csv"));
            Assert.Equal("ascii\r\ngrüß;raw", Read(path));
        }
    }
}
