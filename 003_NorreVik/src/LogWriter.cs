using System;
using System.IO;

namespace NorreVik
{
    /// <summary>
    /// A per-target text log: each line is appended to the file at once, so the log survives a
    /// crash of the writer.
    /// </summary>
    internal class LogWriter
    {
        private readonly object syncRoot = new object();

        internal LogWriter(string filePath)
        {
            FilePath = filePath;
        }

        internal string FilePath { get; }

        internal void WriteLine(string line)
        {
            lock (syncRoot)
                File.AppendAllText(FilePath, line + Environment.NewLine);
        }
    }
}
