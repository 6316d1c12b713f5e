/*
 * Process-wide append logger built on one static FileStream that every caller shares. A single
 * lock guards it, so writes from different threads do not interleave. ActivateFileLogger must run
 * before any write, because the write methods use the stream directly. Calling it again closes the
 * previous file and switches to the new path.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace MelvoNor.MTL.Utils.Files
{
    public static class FileLogger
    {
        static FileStream fs = null;
        static Object lock_fs = new Object();

        static bool xstarted = false;

        public static void ActivateFileLogger(string path)
        {
            // An empty path is replaced by a default file name built from the current tick count.
            path = path == String.Empty ? "D:\\temp\\RALRANOR\\stat_" + DateTime.Now.Ticks + ".csv" : path;
           
            lock (lock_fs)
            {
                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }

                fs = new FileStream(path, FileMode.Append, FileAccess.Write);
            }
        }

        public static void WriteToFileLogger(byte[] bt)
        {
            lock (lock_fs)
            {
                fs.Write(bt, 0, bt.Count());
                fs.Flush();
            }
        }

        public static void WriteToFileLoggerAscii(string a)
        {
            // The text is encoded outside the lock, which keeps the locked section short. ASCII
            // encoding turns any character above 127 into '?'.
            var bt = Encoding.ASCII.GetBytes(a);
            lock (lock_fs)
            {
                fs.Write(bt, 0, bt.Count());
                fs.Flush();
            }
        }

        public static void WriteToFileLoggerUTF8(string a)
        {
            var bt = Encoding.UTF8.GetBytes(a);
            lock (lock_fs)
            {
                fs.Write(bt, 0, bt.Count());
                fs.Flush();
            }
        }

        /// <summary>
        /// When addLF is true, a CRLF pair is appended to the text before it is encoded.
        /// </summary>
        public static void WriteToFileLoggerAscii(string a, bool addLF)
        {
            WriteToFileLoggerAscii(a + (addLF ? "\r\n" : ""));
        }

        public static void WriteToFileLoggerUTF8(string a, bool addLF)
        {
            WriteToFileLoggerUTF8(a + (addLF ? "\r\n" : ""));
        }

        public static void StartedStopped(bool started)
        {
            // Writes to the console only when started is passed as true twice without a false in
            // between.
            if (started && xstarted)//ON
            {
                Console.WriteLine(Thread.CurrentThread.ManagedThreadId + " collision");
            }

            xstarted = started;
        }

    }

}
