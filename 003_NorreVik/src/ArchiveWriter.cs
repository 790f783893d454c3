/*
 * Copies the files and folders named by capture rules into a zip archive, and writes those entries
 * back to disk under the same rule. AddPathToArchive resolves a rule's output root, expands its
 * source paths, and walks folders through AddDirectoryToArchive; every file ends in
 * AddFileToArchive, which reserves space in the ExportSettings quota before it copies. Every entry
 * of a rule is stored under the name prefix "Apps_collection" + rule.Id + "/", and ExtractArchive
 * selects entries by that prefix. Both directions check the folder chain with ContainsUnsafeLink
 * before they read or write. A failed quota reservation is the only thing that stops an export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace NorreVik
{
    internal static partial class ArchiveWriter
    {
        /// <summary>
        /// Name patterns, filled by the static constructor, that keep a file out of a folder walk.
        /// Each one is passed to ConditionMatcher.MatchesWildcardList against the bare file name.
        /// </summary>
        private static readonly string[] ExcludedFileNames;
        /// <summary>
        /// Folder names that are never descended. They are compared case-insensitively and exactly
        /// with the bare folder name.
        /// </summary>
        private static readonly string[] ExcludedDirectoryNames;
        /// <summary>
        /// Number of extra opens OpenSharedRead makes after a sharing or lock violation, so there
        /// are at most four attempts in all.
        /// </summary>
        private const int OpenRetryCount = 3;
        /// <summary>
        /// A folder found at this depth is reported as a warning and not descended. The start
        /// folder has depth 0.
        /// </summary>
        private const int MaxDirectoryDepth = 200;
        /// <summary>
        /// Compared with IOException.HResult to pick out the sharing violation that OpenSharedRead
        /// retries.
        /// </summary>
        private const int SharingViolationHResult = -2147024864;
        /// <summary>
        /// Compared with IOException.HResult to pick out the lock violation that OpenSharedRead
        /// retries.
        /// </summary>
        private const int LockViolationHResult = -2147024863;
        /// <summary>
        /// Pause in milliseconds before the first retry. It doubles after each retry, up to
        /// RetryMaxDelay.
        /// </summary>
        private const int RetryBaseDelay = 64;
        private const int RetryMaxDelay = 512;
        /// <summary>
        /// Lower and upper bounds that ToZipTimestamp clamps entry times to. Both are set in the
        /// static constructor.
        /// </summary>
        private static readonly DateTimeOffset MinZipTime;
        private static readonly DateTimeOffset MaxZipTime;

        /// <summary>
        /// Exports one rule and records problems in result instead of throwing. It returns true
        /// when the rule is finished, even after a status or warning has been recorded, and false
        /// only when AddDirectoryToArchive or AddFileToArchive reports a failed quota reservation.
        /// </summary>
        internal static bool AddPathToArchive(ZipArchive archive, CaptureRule rule, Endpoints endpoints, ExportSettings quota, ResultEntry result)
        {
            // An unresolvable rule puts the error text in Status and still returns true, so it
            // counts as handled.
            if (!PathUtil.TryResolveRelative(rule, endpoints, out var sourcePath, out var storageRoot, out var error))
            {
                result.Status = error;
                return true;
            }

            // The export root is derived from the source path according to the rule kind. It must
            // resolve inside the profile, and only its resolved form is used from here on.
            var outputPath = PathUtil.TrimPathToRule(sourcePath, rule.Kind);
            if (!PathUtil.IsInsideProfile(outputPath, endpoints, out var resolvedOutput))
            {
                result.Status = "Ausgabeordner ist ungültig bzw. außerhalb des freigegebenen Speichers: " + outputPath;
                return true;
            }

            // Trailing backslashes are dropped so that root comparisons and the "root length + 1"
            // substring in AddFileToArchive line up. For example, "C:\P\Out\" becomes "C:\P\Out".
            outputPath = resolvedOutput.TrimEnd('\\');
            // Every level from the export root up to storageRoot is checked, so a link anywhere in
            // that chain blocks the whole rule.
            if (ContainsUnsafeLink(outputPath, storageRoot))
            {
                result.Status = "Ausgabeordner ist außerhalb des privaten Rechnerspeichers: " + outputPath;
                return true;
            }

            List<string> paths;

            try
            {
                // An expansion failure, such as an unreadable container, becomes the rule status.
                // The export of later rules is not affected.
                paths = PathUtil.ExpandWildcardPaths(sourcePath, rule.Kind == CaptureRuleKind.Folder);
            }
            catch (Exception ex)
            {
                result.Status = "Container konnte nicht gelesen werden: " + ex.Message;
                return true;
            }

            // For example, Id 7 gives the prefix "Apps_collection7/". ExtractArchive builds the
            // same prefix to find these entries again.
            var entryPrefix = "Apps_collection" + rule.Id + "/";
            foreach (var path in paths)
            {
                // Each expanded match is resolved again and must lie under the export root.
                // Otherwise it is only warned about, and the remaining matches still run.
                if (!PathUtil.IsInsideProfile(path, endpoints, out var resolvedPath) || !PathUtil.IsPathUnder(resolvedPath, outputPath))
                {
                    result.Warnings.Add(path + ": nicht freigegeben oder außerhalb des Exportordners");
                }
                else if (rule.Kind == CaptureRuleKind.Folder)
                {
                    // The check runs from the matched folder up to the export root. A false result
                    // from the walk means the quota ran out, so the export stops.
                    if (ContainsUnsafeLink(resolvedPath, outputPath))
                        result.Warnings.Add(path + ": Zugriff auf privaten Rechnerbereich verweigert");
                    else if (!AddDirectoryToArchive(archive, resolvedPath, outputPath, entryPrefix, rule, endpoints, quota, result))
                        return false;
                }
                else
                {
                    // A missing file, or one that SystemFilter skips, is passed over silently with
                    // no warning.
                    var file = new FileInfo(PathUtil.ToLongPath(resolvedPath));
                    if (file.Exists && !SystemFilter.IsSkippedOnCapture(file.FullName, file.Attributes))
                    {
                        // For a single file only its folder chain is walked. The file itself was
                        // already filtered by SystemFilter.IsSkippedOnCapture.
                        if (ContainsUnsafeLink(Path.GetDirectoryName(resolvedPath), outputPath))
                            result.Warnings.Add(path + ": Zugriff auf privaten Rechnerbereich verweigert");
                        else if (!AddFileToArchive(archive, file, resolvedPath, outputPath, entryPrefix, quota, result))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Walks from path up through its parents and returns true as soon as a level is flagged by
        /// SystemFilter.IsLink, or cannot be inspected or split. It returns false on reaching rootPath
        /// or a drive root, or after the fixed number of levels. A null argument counts as empty.
        /// </summary>
        private static bool ContainsUnsafeLink(string path, string rootPath)
        {
            // A null rootPath or path becomes empty. An empty path ends the loop at once and
            // returns false.
            var rootText = rootPath;
            if (rootPath == null)
                rootText = "";
            // Trailing backslashes are trimmed on both sides so that "C:\P\" and "C:\P" compare
            // equal.
            var root = rootText.TrimEnd('\\');
            var pathText = path;
            if (path == null)
                pathText = "";
            var current = pathText.TrimEnd('\\');
            var level = 0;
            // The walk stops after 173 levels and then falls through to false.
            while (level < 173 && !string.IsNullOrEmpty(current))
            {
                if (current.Equals(root, StringComparison.OrdinalIgnoreCase))
                    return false;
                // A bare drive such as "C:" ends the walk without its attributes being read.
                if (current.Length == 2 && current[1] == ':')
                    return false;

                // A level that does not exist yet is not unsafe, which lets extraction check
                // folders it has not created. Any other failure to read the attributes, such as
                // access denied, counts as unsafe.
                try
                {
                    string longPath = PathUtil.ToLongPath(current);
                    if (SystemFilter.IsLink(longPath, File.GetAttributes(longPath)))
                        return true;
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch
                {
                    return true;
                }

                string parent;
                try
                {
                    parent = Path.GetDirectoryName(current);
                }
                catch
                {
                    return true;
                }

                // GetDirectoryName gives null or empty at the top of a path, so no parent is left
                // to check.
                if (string.IsNullOrEmpty(parent))
                    return false;
                current = parent.TrimEnd('\\');
                ++level;
            }

            return false;
        }

        /// <summary>
        /// Walks a folder tree with an explicit stack and no recursion, adding each accepted file
        /// as it is enumerated. It returns false only when AddFileToArchive does, which ends the
        /// whole walk. Read errors become warnings, and the walk goes on.
        /// </summary>
        private static bool AddDirectoryToArchive(ZipArchive archive, string startPath, string rootPath, string entryPrefix, CaptureRule rule, Endpoints endpoints, ExportSettings quota, ResultEntry result)
        {
            // Each stack entry pairs a folder with its depth below startPath.
            var pending = new Stack<KeyValuePair<string, int>>();
            // rule.Value is read as an exclusion wildcard list. It is tested only when non-empty.
            var hasExclusions = !string.IsNullOrEmpty(rule.Value);
            pending.Push(new KeyValuePair<string, int>(startPath, 0));
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                string directory = current.Key;
                var depth = current.Value;

                IEnumerable<FileSystemInfo> items;
                try
                {
                    var directoryInfo = new DirectoryInfo(PathUtil.ToLongPath(directory));
                    // If a folder cannot be opened, it is skipped with a warning, and the walk
                    // continues with the rest of the stack.
                    items = directoryInfo.EnumerateFileSystemInfos();
                }
                catch (Exception ex)
                {
                    result.Warnings.Add(directory + ": nicht lesbar: " + ex.Message);
                    continue;
                }

                var subDirectories = new List<string>();
                // MoveNext is guarded by its own try, so an error partway through a listing ends
                // only that folder. The items already added are kept.
                using (var enumerator = items.GetEnumerator())
                {
                    while (true)
                    {
                        try
                        {
                            if (!enumerator.MoveNext())
                                break;
                        }
                        catch (Exception ex)
                        {
                            result.Warnings.Add(directory + ": nicht lesbar: " + ex.Message);
                            break;
                        }

                        var item = enumerator.Current;
                        if (item == null || SystemFilter.IsSkippedOnCapture(item.FullName, item.Attributes))
                            continue;
                        var fullPath = PathUtil.FromLongPath(item.FullName);
                        // The path is relative to rootPath, not to startPath. For example, with
                        // root "C:\P\Out", "C:\P\Out\a\b.txt" becomes "a\b.txt". A path no longer
                        // than root + 1 falls back to the item name.
                        var relativePath = fullPath.Length > rootPath.Length + 1 ? fullPath.Substring(rootPath.Length + 1) : item.Name;
                        if ((item.Attributes & FileAttributes.Directory) != 0)
                        {
                            // When the rule is disabled, no subfolder is ever descended, but the
                            // files of startPath itself are still added.
                            if (!rule.IsEnabled || IsExcludedDirectory(fullPath, item.Name, rootPath, endpoints))
                                continue;
                            // An exclusion matches if it fits either the relative path or the bare
                            // name. So the pattern "cache" can hide a folder at any depth.
                            if (hasExclusions && (ConditionMatcher.MatchesWildcardList(relativePath, rule.Value) || ConditionMatcher.MatchesWildcardList(item.Name, rule.Value)))
                                continue;
                            if (depth >= MaxDirectoryDepth)
                                result.Warnings.Add(relativePath + ": maximale Verzeichnistiefe von " + MaxDirectoryDepth + " überschritten");
                            else
                                subDirectories.Add(fullPath);
                        }
                        else
                        {
                            if (IsExcludedFileName(item.Name))
                                continue;
                            if (hasExclusions && (ConditionMatcher.MatchesWildcardList(relativePath, rule.Value) || ConditionMatcher.MatchesWildcardList(item.Name, rule.Value)))
                                continue;
                            // Files are added at once, while subfolders wait until the listing is
                            // complete.
                            if (item is FileInfo file && !AddFileToArchive(archive, file, fullPath, rootPath, entryPrefix, quota, result))
                                return false;
                        }
                    }
                }

                // Subfolders are pushed in reverse, so they pop in listing order.
                for (var index = subDirectories.Count - 1; index >= 0; --index)
                    pending.Push(new KeyValuePair<string, int>(subDirectories[index], depth + 1));
            }

            return true;
        }

        /// <summary>
        /// Restores the entries of one rule below its output root. Each entry ends in exactly one
        /// of these outcomes: FileCount, SkippedCount, an entry in Errors, or, for directory
        /// entries, nothing.
        /// </summary>
        internal static void ExtractArchive(ZipArchive archive, CaptureRule rule, Endpoints endpoints, ImportOptions result)
        {
            var filter = new PrefixFilter { Prefix = "Apps_collection" + rule.Id + "/" };
            // Matching is case-insensitive. A rule with no entries returns before any path is
            // resolved.
            var entries = archive.Entries.Where(filter.MatchesPrefix).ToList();
            if (entries.Count == 0)
                return;
            // Every entry of this rule is counted once in result.SkippedCount when the output folder cannot
            // be used.
            if (!PathUtil.TryResolveRelative(rule, endpoints, out var sourcePath, out var storageRoot, out var error))
            {
                result.Errors.Add("[NOTOBJ]" + rule.Pattern + " fehlgeschlagen: " + error);
                result.SkippedCount += entries.Count;
                return;
            }

            var outputPath = PathUtil.TrimPathToRule(sourcePath, rule.Kind);
            if (!PathUtil.IsInsideProfile(outputPath, endpoints, out var resolvedOutput))
            {
                result.Errors.Add("[NOTOBJ]" + rule.Pattern + " fehlgeschlagen, Ausgabeordner ist ungültig bzw außerhalb des freigegebenen Speicher: " + outputPath);
                result.SkippedCount += entries.Count;
                return;
            }

            outputPath = resolvedOutput.TrimEnd('\\');
            if (ContainsUnsafeLink(outputPath, storageRoot))
            {
                result.Errors.Add("[NOTOBJ]" + rule.Pattern + " fehlgeschlagen, Ausgabeordner ist außerhalb des privaten Rechnerspeichers: " + outputPath);
                result.SkippedCount += entries.Count;
                return;
            }

            // totalBytes counts only bytes actually written. It caps the whole rule at 20 MiB.
            var totalBytes = 0L;
            // One 256 KiB buffer is reused for every entry.
            var buffer = new byte[262144];
            // Caches folders that already passed ContainsUnsafeLink, so files sharing a folder are
            // checked only once.
            var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                // For example, "Apps_collection7/sub/a.txt" becomes "sub\a.txt". The entry
                // "Apps_collection7/sub/" ends with a separator and is taken as a folder.
                var relativePath = entry.FullName.Substring(filter.Prefix.Length).Replace('/', '\\');
                var isDirectory = relativePath.EndsWith("\\", StringComparison.Ordinal);
                relativePath = relativePath.Trim('\\');
                if (!IsSafeRelativePath(relativePath))
                {
                    result.SkippedCount += 1;
                    continue;
                }

                string targetPath;
                try
                {
                    // GetFullPath resolves the joined path. A path it rejects is skipped.
                    targetPath = Path.GetFullPath(outputPath + "\\" + relativePath);
                }
                catch
                {
                    ++result.SkippedCount;
                    continue;
                }

                // The target must lie strictly below the output root. An entry that resolves to
                // the root itself is skipped too.
                if (!PathUtil.IsPathUnder(targetPath, outputPath) || targetPath.Equals(outputPath, StringComparison.OrdinalIgnoreCase))
                {
                    ++result.SkippedCount;
                    continue;
                }

                try
                {
                    var targetDirectory = isDirectory ? targetPath : Path.GetDirectoryName(targetPath);
                    if (!checkedDirectories.Contains(targetDirectory))
                    {
                        if (ContainsUnsafeLink(targetDirectory, outputPath))
                        {
                            ++result.SkippedCount;
                            continue;
                        }

                        checkedDirectories.Add(targetDirectory);
                    }

                    if (isDirectory)
                    {
                        Directory.CreateDirectory(PathUtil.ToLongPath(targetPath));
                        continue;
                    }
                    // Entries whose declared length exceeds 4 MiB, or that would push the rule
                    // past 20 MiB, are skipped before anything is opened.
                    if (entry.Length > 4194304L || totalBytes + entry.Length > 20971520L)
                    {
                        ++result.SkippedCount;
                        continue;
                    }

                    string longTargetPath = PathUtil.ToLongPath(targetPath);
                    Directory.CreateDirectory(PathUtil.ToLongPath(targetDirectory));
                    // An existing link at the target is not written through. A read-only flag is
                    // cleared so that the open for writing succeeds.
                    if (File.Exists(longTargetPath))
                    {
                        var attributes = File.GetAttributes(longTargetPath);
                        if (SystemFilter.IsLink(longTargetPath, attributes))
                        {
                            ++result.SkippedCount;
                            continue;
                        }

                        if ((attributes & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(longTargetPath, attributes & ~FileAttributes.ReadOnly);
                    }

                    long written = 0;
                    using (Stream source = entry.Open())
                    using (var target = new FileStream(longTargetPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        target.SetLength(0L);
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            written += read;
                            // The declared length is checked again against the bytes actually
                            // decompressed. Going past 4 MiB throws into the catch below, which
                            // records an error; the file keeps the chunks written so far, and
                            // neither totalBytes nor FileCount grows.
                            if (written > 4194304L)
                                throw new InvalidDataException("entries.le.4MB");
                            target.Write(buffer, 0, read);
                        }
                    }

                    totalBytes += written;
                    // Restoring the write time is best effort. A failure here still counts the
                    // file.
                    try
                    {
                        var lastWriteTime = entry.LastWriteTime;
                        File.SetLastWriteTimeUtc(longTargetPath, lastWriteTime.UtcDateTime);
                    }
                    catch
                    {
                    }

                    ++result.FileCount;
                }
                catch (Exception ex)
                {
                    // Failures after the path checks go to Errors under the relative path, not to
                    // SkippedCount.
                    result.Errors.Add(relativePath + " fehlgeschlagen: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Stores one file under entryPrefix plus its path relative to rootPath, with forward
        /// slashes. It returns false only when the quota refuses the file's length. An unreadable
        /// length or a failed open becomes a warning and returns true.
        /// </summary>
        private static bool AddFileToArchive(ZipArchive archive, FileInfo file, string fullPath, string rootPath, string entryPrefix, ExportSettings quota, ResultEntry result)
        {
            var relativePath = fullPath.Length > rootPath.Length + 1 ? fullPath.Substring(rootPath.Length + 1) : file.Name;
            long length;
            try
            {
                length = file.Length;
            }
            catch (Exception ex)
            {
                result.Warnings.Add(relativePath + ": " + ex.Message);
                return true;
            }

            // Space is reserved from the length read before the copy, so the quota sees the file
            // before any bytes go into the archive.
            if (!quota.Reserve(length, relativePath))
                return false;

            // A null stream means every retry failed, and openError holds the reason.
            FileStream source = OpenSharedRead(PathUtil.ToLongPath(fullPath), out var openError);
            if (source == null)
            {
                result.Warnings.Add(relativePath + ": " + openError);
                return true;
            }

            using (source)
            {
                // Zip entry names use "/", so "a\b.txt" is stored as "Apps_collection7/a/b.txt".
                var entry = archive.CreateEntry(entryPrefix + relativePath.Replace('\\', '/'), CompressionLevel.Optimal);
                entry.LastWriteTime = ToZipTimestamp(file.LastWriteTimeUtc);
                using (var target = entry.Open())
                    source.CopyTo(target);
            }

            // ByteCount adds the uncompressed length read before the copy.
            ++result.ItemCount;
            result.ByteCount += length;
            return true;
        }

        private static bool IsExcludedFileName(string name)
        {
            string[] names = ExcludedFileNames;
            for (var index = 0; index < names.Length; ++index)
            {
                string pattern = names[index];
                if (ConditionMatcher.MatchesWildcardList(name, pattern))
                    return true;
            }

            return false;
        }

        private static bool IsExcludedDirectory(string fullPath, string name, string rootPath, Endpoints endpoints)
        {
            var names = ExcludedDirectoryNames;
            for (var index = 0; index < names.Length; ++index)
            {
                string excludedName = names[index];
                if (name.Equals(excludedName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            if (!string.IsNullOrEmpty(endpoints.SecondaryAddress))
            {
                // Under SecondaryAddress, folders named Backup_* or Recovery_* are excluded unless
                // rootPath itself lies under the matched folder, as PathUtil.IsPathUnder decides.
                string backupPattern = endpoints.SecondaryAddress + "\\Backup_*";
                string recoveryPattern = endpoints.SecondaryAddress + "\\Recovery_*";
                if (ConditionMatcher.MatchesWildcardList(fullPath, backupPattern) && !PathUtil.IsPathUnder(rootPath, fullPath))
                    return true;
                if (ConditionMatcher.MatchesWildcardList(fullPath, recoveryPattern) && !PathUtil.IsPathUnder(rootPath, fullPath))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the time as UTC and shows it in the local offset. If the conversion throws, the
        /// current time is used. The result is clamped, so a time of 1970-01-01 is stored as
        /// MinZipTime.
        /// </summary>
        private static DateTimeOffset ToZipTimestamp(DateTime time)
        {
            DateTimeOffset result;
            try
            {
                result = new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).ToLocalTime();
            }
            catch
            {
                result = DateTimeOffset.Now;
            }

            if (result < MinZipTime)
                return MinZipTime;
            return result > MaxZipTime ? MaxZipTime : result;
        }

        /// <summary>
        /// Rejects empty paths and any colon, which covers drive letters. It also rejects empty,
        /// "." and ".." segments and invalid file name characters. For example, "a\..\b" and "a\\b"
        /// both fail.
        /// </summary>
        private static bool IsSafeRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf(':') >= 0)
                return false;
            var text = path;
            var separators = new char[1] { '\\' };
            var segments = text.Split(separators);
            for (var index = 0; index < segments.Length; ++index)
            {
                string segment = segments[index];
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a file for reading while other programs may still write it. A sharing or lock
        /// violation is retried with a doubling pause; any other failure, or the last retry,
        /// gives null and the reason in error.
        /// </summary>
        private static FileStream OpenSharedRead(string path, out string error)
        {
            error = null;
            var delay = RetryBaseDelay;
            // Attempts 0 to 2 retry a sharing or lock violation after pauses of 64, 128 and 256
            // ms. On attempt 3 the filter fails, and the general catch returns null.
            for (var attempt = 0; ; ++attempt)
            {
                try
                {
                    // Read access is shared with writers and deleters, so files that other
                    // programs hold open can still be read.
                    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                catch (IOException ex) when ((ex.HResult == SharingViolationHResult || ex.HResult == LockViolationHResult) && attempt < OpenRetryCount)
                {
                    System.Threading.Thread.Sleep(delay);
                    delay = Math.Min(delay * 2, RetryMaxDelay);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Fills the exclusion lists and the zip time bounds. Both bounds use a zero offset.
        /// </summary>
        static ArchiveWriter()
        {
            var fileNames = new string[8]
            {
                "download",
                "application_data",
                "ui_autostart",
                "ui_desktop_shortcuts",
                "ui_programs_shortcuts",
                "app_gettype",
                "sysprep_integration",
                "userprofiles_integration"
            };
            ExcludedFileNames = fileNames;
            var directoryNames = new string[2]
            {
                "collections",
                "containers"
            };
            ExcludedDirectoryNames = directoryNames;
            MinZipTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
            MaxZipTime = new DateTimeOffset(2099, 12, 31, 23, 59, 59, TimeSpan.Zero);
        }

        /// <summary>
        /// Holds the rule's entry prefix for the Where filter in ExtractArchive.
        /// </summary>
        private sealed class PrefixFilter
        {
            public string Prefix;

            internal bool MatchesPrefix(ZipArchiveEntry entry)
            {
                // Case-insensitive, so an entry named "APPS_COLLECTION7/x" also matches rule 7.
                return entry.FullName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
