/*
 * Gives each test its own empty folder, named by a GUID under the temp path, and a database path
 * inside it. The assembly attribute runs tests one at a time, so the shared console and static
 * registries are never touched by two tests at once.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoNorMTL.Tests
{
    /// <summary>
    /// A new empty folder under the system's temporary folder.
    /// </summary>
    public static class Temp
    {
        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mtl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string File()
        {
            // Only the folder is created; the database file itself is left to whoever opens the
            // path.
            return Path.Combine(Folder(), "test.db");
        }
    }
}
