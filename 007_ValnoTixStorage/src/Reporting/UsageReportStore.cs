/*
 * Builds the central report folder and file layout and maintains JSON-lines report files, each
 * line holding one JSON object. Incoming records are serialized and parsed into entries that carry
 * their raw line, fingerprint and UTC timestamp. These are merged with what the central file
 * already holds: one entry per fingerprint, the newest timestamp wins, entries older than the
 * retention window are dropped, and the rest are rewritten oldest first. When the central path
 * resolves to an Azure blob provider, the read-merge-write runs as an ETag-conditional write that
 * is retried on conflict; other providers go through MergeIntoPlain. Local files are trimmed
 * separately, by age and by line count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValnoTix.Storage.Reporting
{
    /// <summary>
    /// Merges per-run local usage/event files into the central report store, append + dedupe
    /// + prune.
    /// </summary>
    public static partial class UsageReportStore
    {
        public const string ReportFolderName = "Report";
        public const string UsageSubfolderName = "Usage";
        public const string EventsSubfolderName = "Events";
        /// <summary>Per-user file name suffix.</summary>
        public const string UserFileSuffix = "_report.jsonl";
        public const string IconsFileName = "icons.jsonl";

        /// <summary>
        /// Folder name for a machine group; a null or blank id maps to "default".
        /// </summary>
        public static string GetGroupFolderName(string machineGroupId)
        {
            return SanitizePathComponent(machineGroupId, "default");
        }

        /// <summary>
        /// {username}_report.jsonl — {username} = the user name without its domain prefix; NO
        /// machine in the file name.
        /// </summary>
        public static string GetUserFileName(string username)
        {
            string userNameWithoutDomain = username ?? string.Empty;
            int domainSeparatorIndex = userNameWithoutDomain.LastIndexOf('\\');
            if (domainSeparatorIndex >= 0 && domainSeparatorIndex < userNameWithoutDomain.Length - 1)
            {
                userNameWithoutDomain = userNameWithoutDomain.Substring(domainSeparatorIndex + 1);
            }

            return SanitizePathComponent(userNameWithoutDomain, "unknown") + UserFileSuffix;
        }

        /// <summary>
        /// Sanitized machine name plus ".jsonl"; a blank name gives "unknown.jsonl".
        /// </summary>
        public static string GetMachineFileName(string machineName)
        {
            return SanitizePathComponent(machineName, "unknown") + ".jsonl";
        }

        /// <summary>
        /// Central/default usage folder of a machine group — one JSONL file per user under it.
        /// </summary>
        public static string GetCentralUsageFolderPath(string reportLocation, string machineGroupId)
        {
            // Layout is {reportLocation}/Report/{group}/Usage, with the group sanitized by
            // GetGroupFolderName.
            return StoragePath.Combine(
                reportLocation, ReportFolderName, GetGroupFolderName(machineGroupId), UsageSubfolderName);
        }

        /// <summary>
        /// Central/default events folder of a machine group.
        /// </summary>
        public static string GetCentralEventsFolderPath(string reportLocation, string machineGroupId)
        {
            return StoragePath.Combine(
                reportLocation, ReportFolderName, GetGroupFolderName(machineGroupId), EventsSubfolderName);
        }

        /// <summary>
        /// Combines the usage folder with the per-user file name, so every machine reporting for
        /// the same user in a group targets one central file.
        /// </summary>
        public static string GetCentralUserFilePath(string reportLocation, string machineGroupId, string username)
        {
            return StoragePath.Combine(
                GetCentralUsageFolderPath(reportLocation, machineGroupId), GetUserFileName(username));
        }

        /// <summary>
        /// Reads JSON-lines records of type T; blank lines, lines that fail to deserialize and
        /// lines that deserialize to null are skipped instead of aborting the read.
        /// </summary>
        public static List<T> ReadRecords<T>(Stream stream) where T : class
        {
            List<T> records = new List<T>();
            // The final true is leaveOpen, so the caller's stream is not disposed with the reader;
            // encoding is taken from a byte order mark if present, otherwise UTF-8.
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    try
                    {
                        T record = JsonConvert.DeserializeObject<T>(line);
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }
                    catch
                    {
                        // Skip corrupt lines.
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Writes each record as compact single-line JSON followed by '\n', the format that
        /// ReadRecords and ReadLines read back.
        /// </summary>
        public static string SerializeRecords<T>(IEnumerable<T> records)
        {
            StringBuilder builder = new StringBuilder();
            foreach (T record in records)
            {
                builder.Append(JsonConvert.SerializeObject(record, Formatting.None))
                       .Append('\n');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Merge-append the new records into the central file: read existing + new, dedupe by
        /// fingerprint (keeping the freshest observation), drop entries older than retentionDays,
        /// rewrite.
        /// </summary>
        public static void MergeAppend<T>(string centralFilePath, IReadOnlyCollection<T> newRecords, int retentionDays) where T : class
        {
            // With nothing to merge, the central file is not read, pruned or rewritten.
            if (newRecords == null || newRecords.Count == 0)
            {
                return;
            }

            List<ReportEntry> incoming = new List<ReportEntry>(newRecords.Count);
            foreach (T record in newRecords)
            {
                // Round-tripping through JSON lets ParseLine read the fingerprint and timestampUtc
                // fields for any T; records lacking either are left out without error.
                ReportEntry line = ParseLine(JsonConvert.SerializeObject(record, Formatting.None));
                if (line != null)
                {
                    incoming.Add(line);
                }
            }

            if (incoming.Count == 0)
            {
                return;
            }

            bool ignoredLocalChanged;
            // The changed flag only matters to pruning, so it is discarded here.
            MergeInto(centralFilePath, retentionDays, incoming, out ignoredLocalChanged);
        }

        /// <summary>
        /// Trimming of a machine's LOCAL file: drop entries older than
        /// <paramref name="retentionDays"/> and cap the line count to
        /// <paramref name="maxLines"/> (oldest dropped first). Returns true when anything was
        /// dropped, and reports via <paramref name="cappedLinesDropped"/> whether the <i>cap</i>
        /// (not the age window) removed any line.
        /// </summary>
        public static bool TrimLocalFile(string localFilePath, int retentionDays, int maxLines, out bool cappedLinesDropped)
        {
            cappedLinesDropped = false;
            if (!File.Exists(localFilePath))
            {
                return false;
            }

            List<ReportEntry> lines;
            using (FileStream stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                lines = ReadLines(stream);
            }

            // before counts only lines that parsed, so unparseable lines do not affect the
            // comparison below and vanish only when the file is rewritten.
            int before = lines.Count;
            // The retention window never falls below UsageReportRecord.MinRetentionDays, whatever
            // retentionDays is passed.
            DateTime cutoff = DateTime.UtcNow.AddDays(-Math.Max(UsageReportRecord.MinRetentionDays, retentionDays));
            lines = lines.Where(line => line.Timestamp >= cutoff).ToList();

            if (lines.Count > maxLines)
            {
                // Removes from the start of the file in file order, not by timestamp: 120
                // surviving lines with maxLines 100 drop the first 20.
                lines.RemoveRange(0, lines.Count - maxLines);
                cappedLinesDropped = true;
            }

            // An unchanged count means no rewrite and a false result, even if corrupt lines were
            // present.
            if (lines.Count == before)
            {
                return false;
            }

            // Writes back the original line text of the survivors rather than re-serialized
            // objects.
            File.WriteAllText(localFilePath, Serialize(lines));
            return true;
        }

        /// <summary>
        /// Like ReadRecords, but keeps only lines that ParseLine accepts; the stream is also left
        /// open.
        /// </summary>
        private static List<ReportEntry> ReadLines(Stream stream)
        {
            List<ReportEntry> records = new List<ReportEntry>();
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    ReportEntry parsed = ParseLine(line);
                    if (parsed != null)
                    {
                        records.Add(parsed);
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Parsed form of one line: the raw text used when rewriting, the fingerprint used as the
        /// dedupe key (held in UserName), and the UTC timestamp used for ordering and age checks.
        /// </summary>
        private sealed class ReportEntry
        {
            internal string Line;
            internal string UserName;
            internal DateTime Timestamp;
        }

        /// <summary>
        /// Parse one JSONL line generically (JObject) so the fingerprint/age logic works for
        /// every payload type.
        /// </summary>
        private static ReportEntry ParseLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            try
            {
                JObject jObject = JObject.Parse(line);
                // A line is rejected if its fingerprint is missing or empty, if it has no
                // timestampUtc property, or if parsing or conversion throws.
                string fingerprint = (string)jObject[ReportRecordBase.FingerprintField];
                JToken timestamp = jObject["timestampUtc"];
                if (string.IsNullOrEmpty(fingerprint) || timestamp == null)
                {
                    return null;
                }

                // Normalized to UTC so that comparisons with the UtcNow-based cutoff and between
                // entries line up.
                DateTime timestampUtc = timestamp.Value<DateTime>().ToUniversalTime();
                return new ReportEntry { Line = line, UserName = fingerprint, Timestamp = timestampUtc };
            }
            catch
            {
                return null;
            }
        }

        private static string Serialize(List<ReportEntry> lines)
        {
            StringBuilder builder = new StringBuilder();
            foreach (ReportEntry line in lines)
            {
                builder.Append(line.Line).Append('\n');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Merge against the central store. Azure blob storage gets an optimistic-concurrency
        /// merge: read the latest central state + ETag, merge, then write with a conditional
        /// write; retry the whole merge on a concurrency conflict. Other providers use the
        /// plain merge.
        /// </summary>
        private static void MergeInto(string centralFilePath, int retentionDays, List<ReportEntry> incoming, out bool localChanged)
        {
            // The provider is chosen from the path alone; any provider that is not an Azure blob
            // provider takes the plain merge.
            AzureBlobStorageProvider azureBlobProvider = StorageProvider.ForPath(centralFilePath) as AzureBlobStorageProvider;
            if (azureBlobProvider != null)
            {
                localChanged = MergeIntoBlob(azureBlobProvider, centralFilePath, retentionDays, incoming);
                return;
            }

            localChanged = MergeIntoPlain(centralFilePath, retentionDays, incoming);
        }

        private static bool MergeIntoBlob(AzureBlobStorageProvider provider, string blobPath, int retentionDays, List<ReportEntry> incoming)
        {
            // attempt runs from 0 to 5, and a failed conditional write at attempt 5 throws, so at
            // most six full read-merge-write cycles are tried.
            const int maxAttempts = 6;
            for (int attempt = 0; ; attempt++)
            {
                // Each attempt re-reads metadata and content so that the merge is applied to the
                // latest central state; a missing blob gives a null ETag and an empty existing
                // list.
                StorageEntry info = provider.GetInfo(blobPath);
                string etag = info == null ? null : info.ETag;
                List<ReportEntry> existing = new List<ReportEntry>();
                if (info != null)
                {
                    using (Stream stream = provider.OpenRead(blobPath))
                    {
                        existing = ReadLines(stream);
                    }
                }

                bool changed;
                List<ReportEntry> merged = ApplyMerge(existing, incoming, retentionDays, out changed);
                // A prune-only call (incoming null) that dropped nothing returns false without
                // writing.
                if (incoming == null && !changed)
                {
                    return false;
                }

                byte[] content = Encoding.UTF8.GetBytes(Serialize(merged));
                // The write goes through only if the blob still matches the ETag read at the start
                // of this attempt; otherwise another writer got in between and the loop starts
                // over.
                if (provider.TryWriteConditional(blobPath, content, etag))
                {
                    return changed;
                }

                if (attempt >= maxAttempts - 1)
                {
                    throw new IOException("Could not merge report file after " + maxAttempts
                        + " concurrency conflicts (central file kept changing): " + blobPath);
                }
            }
        }

        private static List<ReportEntry> ApplyMerge(List<ReportEntry> existing, List<ReportEntry> incoming, int retentionDays, out bool changed)
        {
            // Ordinal comparison, so fingerprints that differ only in case are separate entries.
            Dictionary<string, ReportEntry> byFingerprint = new Dictionary<string, ReportEntry>(StringComparer.Ordinal);
            foreach (ReportEntry line in existing)
            {
                // If the central file already holds duplicate fingerprints, the first one in file
                // order is kept.
                if (!byFingerprint.ContainsKey(line.UserName))
                {
                    byFingerprint[line.UserName] = line;
                }
            }

            changed = false;
            if (incoming != null)
            {
                foreach (ReportEntry line in incoming)
                {
                    ReportEntry previous;
                    // A new fingerprint is added. A known one is replaced only when the incoming
                    // line is strictly newer, so an equal timestamp keeps the existing line and
                    // does not count as a change.
                    if (!byFingerprint.TryGetValue(line.UserName, out previous))
                    {
                        byFingerprint[line.UserName] = line;
                        changed = true;
                    }
                    else if (line.Timestamp > previous.Timestamp)
                    {
                        // Same logical record seen again later: keep the freshest observation,
                        // don't duplicate.
                        byFingerprint[line.UserName] = line;
                        changed = true;
                    }
                }
            }

            // Same floored cutoff as TrimLocalFile; an entry stamped exactly at the cutoff is
            // kept.
            DateTime cutoff = DateTime.UtcNow.AddDays(-Math.Max(UsageReportRecord.MinRetentionDays, retentionDays));
            List<ReportEntry> merged = byFingerprint.Values
                .Where(line => line.Timestamp >= cutoff)
                .OrderBy(line => line.Timestamp)
                .ToList();
            // A smaller survivor count means the age cutoff removed entries, which also counts as
            // a change and leads to a write.
            if (merged.Count != byFingerprint.Count)
            {
                changed = true;
            }

            return merged;
        }

        /// <summary>
        /// Runs the merge with no incoming entries, so only the age cutoff applies, and returns the
        /// changed flag that MergeInto reports.
        /// </summary>
        public static bool PruneOldEntries(string centralFilePath, int retentionDays)
        {
            bool ignoredLocalChanged;
            MergeInto(centralFilePath, retentionDays, null, out ignoredLocalChanged);
            return ignoredLocalChanged;
        }

        /// <summary>
        /// Safe for filesystem use: invalid path characters are replaced, not thrown on.
        /// </summary>
        private static string SanitizePathComponent(string value, string fallback)
        {
            // Null, empty or whitespace-only input maps to the fallback.
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder builder = new StringBuilder(value.Length);
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Both slash kinds are replaced along with the platform's invalid file-name
                // characters, so "a/b" becomes "a_b" and the value cannot add a path level.
                builder.Append(Array.IndexOf(invalid, c) >= 0 || c == '\\' || c == '/' ? '_' : c);
            }

            string candidate = builder.ToString().Trim();
            return candidate.Length == 0 ? fallback : candidate;
        }
    }
}
