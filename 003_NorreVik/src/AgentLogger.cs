/*
 * Writes single-line, timestamped entries to a text log under the service data directory, and
 * rolls the file over to numbered backups once it reaches 5 MiB. The on/off flag comes from a
 * machine-wide registry value, which is read the first time it is asked for and then cached for
 * the process. WriteLogEntry formats an entry and passes it to PerformFileLog, which takes one
 * lock, creates the directory, rotates the log if needed and appends. Every failure along that
 * path is swallowed, so logging never throws to callers.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NorreVik
{
    internal static class AgentLogger
    {
        internal const string LogFileName = "ValnoTixAgentService.log";
        private const long MaxLogSizeBytes = 5242880L;
        private const int MaximumNumberOfOldLogFilesPermitted = 2;
        private const string FileLoggingRegistryValueName = "FileLogging";
        /// <summary>
        /// Null means the registry has not been read yet. ReadFileLoggingSetting fills it in, so
        /// later reads of IsFileLoggingEnabled skip the registry.
        /// </summary>
        private static bool? _fileLoggingEnabled = null;
        private static readonly object _fileLogLock = new object();


        internal static string LogDirectory { get { return ServiceFileManager.DataDirectory + ResourceStringTable.GetString(90122); } }

        internal static string LogFilePath { get { return LogDirectory + LogFileName; } }

        internal static bool IsFileLoggingEnabled
        {
            get
            {
                var v = _fileLoggingEnabled;
                if (!v.HasValue)
                    return ReadFileLoggingSetting();
                return v.Value;
            }
        }
        /// <summary>
        /// A missing key, a missing value, or any read or conversion error gives false, and a value
        /// that converts to a nonzero integer gives true. The result is cached in either case.
        /// </summary>
        internal static bool ReadFileLoggingSetting()
        {
            var enabled = false;
            try
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxteVo\ValnoTix"))
                {
                    if (subKey != null)
                    {
                        object v = subKey.GetValue("FileLogging");
                        if (v != null)
                            enabled = Convert.ToInt32(v) != 0;
                    }
                }
            }
            catch
            {
                enabled = false;
            }
            _fileLoggingEnabled = enabled;
            return enabled;
        }

        internal static void WriteLogEntry(string source, EventLogEntryType entryType, int id, string description)
        {
            try
            {
                // An entry looks like "dd-MM-yy HH:mm:ss.fff [Information] [source] 42
                // description". A null source gives empty brackets.
                StringBuilder line = new StringBuilder(149 + (description == null ? 0 : description.Length));
                line.Append(DateTime.Now.ToString("dd-MM-yy HH:mm:ss.fff"));
                line.Append(" [").Append(entryType.ToString()).Append("]");
                StringBuilder next = line.Append(" [");
                string sourceText = source;
                if (source == null)
                    sourceText = "";
                next.Append(sourceText).Append("]");
                line.Append(' ').Append(id);
                line.Append(' ').Append(EscapeDescriptionForFileLog(description));
                PerformFileLog(line.ToString());
            }
            catch
            {
            }
        }

        private static string EscapeDescriptionForFileLog(string description)
        {
            if (string.IsNullOrEmpty(description))
                return "";
            // Keeps each entry on one line: "a\r\nb\nc" becomes a\r\nb c, with each CRLF pair
            // written as literal backslash text and each lone CR or LF turned into a space.
            return description.Replace("\r\n", "\\r\\n").Replace('\r', ' ').Replace('\n', ' ');
        }

        private static void PerformFileLog(string message)
        {
            // Serializes rollover and append across threads in this process, so two writers cannot
            // rotate the same file at once.
            lock (_fileLogLock)
            {
                try
                {
                    if (!Directory.Exists(LogDirectory))
                        Directory.CreateDirectory(LogDirectory);
                    RolloverLogsIfNeeded();
                    File.AppendAllText(LogFilePath, message + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Once the live log is at least 5242880 bytes, the loop runs with num 2 and then 1. First
        /// it deletes .2 and renames .1 to .2, then it deletes .1 and renames the log to .1. This
        /// leaves no live file until the next append creates it.
        /// </summary>
        private static void RolloverLogsIfNeeded()
        {
            try
            {
                FileInfo info = new FileInfo(LogFilePath);
                if (!info.Exists || info.Length < 5242880L)
                    return;
                int num = MaximumNumberOfOldLogFilesPermitted;
                for (; num >= 1; num--)
                {
                    string destFileName = LogFilePath + "." + num.ToString();
                    string sourceFileName = num == 1 ? LogFilePath : LogFilePath + "." + (num - 1).ToString();
                    if (File.Exists(destFileName))
                        File.Delete(destFileName);
                    if (File.Exists(sourceFileName))
                        File.Move(sourceFileName, destFileName);
                }
            }
            catch
            {
            }
        }
    }
}
