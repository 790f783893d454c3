using System;
using System.Collections.Generic;

namespace NorreVik
{
    /// <summary>
    /// Shared state of one capture run. Every item is counted against the byte limit before it is
    /// added; the first refusal cancels the whole run and keeps the item that crossed the limit as
    /// the reason.
    /// </summary>
    internal class ExportSettings
    {
        internal long MaxBytes = long.MaxValue;
        internal long TotalBytes;
        internal bool Cancelled;
        internal string CancelReason;

        internal bool Reserve(long size, string what)
        {
            if (Cancelled)
                return false;
            if (size > MaxBytes - TotalBytes)
            {
                Cancelled = true;
                CancelReason = what;
                return false;
            }
            TotalBytes += size;
            return true;
        }
    }

    /// <summary>
    /// Outcome of one capture rule: Status is set only when the rule failed as a whole; Warnings
    /// lists the items that were skipped.
    /// </summary>
    internal class ResultEntry
    {
        internal Guid RuleId;
        internal string Kind;
        internal string Path;
        internal string Status;
        internal List<string> Warnings = new List<string>();
        internal int ItemCount;
        internal long ByteCount;
    }

    /// <summary>
    /// Counters and errors of one restore run: keys and values written to the registry, files
    /// extracted, and entries skipped.
    /// </summary>
    internal class ImportOptions
    {
        internal int KeyCount;
        internal int ValueCount;
        internal int FileCount;
        internal int SkippedCount;
        internal List<string> Errors = new List<string>();
    }
}
