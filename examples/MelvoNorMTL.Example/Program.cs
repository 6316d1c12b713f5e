using System;
using MelvoNor.MTL;

namespace MelvoNorMTL.Example
{
    /// <summary>
    /// Usage: MelvoNorMTL.Example DATABASE_FILE [KEY=VALUE ...]
    /// Inserts the pairs into the table "Example", commits, and prints the table's rows and the
    /// names of all tables.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var engine = new MelvoNorMTLengine(args[0]))
            using (Transaction tr = engine.GetTransaction())
            {
                for (int i = 1; i < args.Length; i++)
                {
                    string[] pair = args[i].Split(new[] { '=' }, 2);
                    tr.Insert<string, string>("Example", pair[0], pair[1]);
                }
                tr.Commit();

                foreach (TableRow<string, string> row in tr.SelectForward<string, string>("Example", eSelectMode.READ))
                {
                    Console.WriteLine("{0} = {1}", row.Key, row.Value);
                }
                Console.WriteLine("Tables: " + string.Join(", ", tr.GetAllTablesNames()));
            }
        }
    }
}
