/*
 * Appends timestamped "function: description" lines to TerminalService.log in the assembly's
 * folder, with one static lock serialising all callers.
 */
using System;
using System.IO;

namespace TerminalService
{
    class MyLoger
    {
        private static readonly object fileLock = new object();
        private static readonly string logPath = Path.Combine(Path.GetDirectoryName(typeof(MyLoger).Assembly.Location), "TerminalService.log");

        public static void WriteEntry(string function, string desc)
        {
            // Service and receive threads both log, and the lock stops their appends from
            // colliding.
            lock (fileLock)
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + function + ": " + desc + Environment.NewLine);
            }
        }
    }
}
