/*
 * Lists files under a path and checks the paths named by shared rule entries.
 * EnumerateFilesRecursive lazily yields full file paths matching a pattern and skips any directory
 * whose name is in the exclusion list. Paths starting with a resource-table prefix go to a storage
 * provider; every other path gets a depth-first walk of the local file system. Listing failures
 * are logged as warnings and do not stop the walk. ValidatePathsAsync checks each distinct entry
 * label in turn and leaves the shared HasChanged flag true only when every check succeeds and
 * finds its file.
 */
using ValnoTix.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NorreVik
{
    internal static partial class AppControlDeployer
    {
        private static IEnumerable<string> EnumerateFilesRecursive(string initialPath, string searchPattern, string sourceName, List<string> excludedNames)
        {
            // Provider paths are listed in a single recursive call, with a default pattern from
            // the resource table when searchPattern is null. A null or empty path takes the local
            // walk below.
            if (!string.IsNullOrEmpty(initialPath) && initialPath.StartsWith(ResourceStringTable.GetString(20982), StringComparison.OrdinalIgnoreCase))
            {
                IEnumerable<StorageEntry> entries = null;
                // The listing is fetched inside try/catch and iterated outside it because an
                // iterator cannot yield inside a try that has a catch. If fetching fails, entries
                // stays null and nothing is yielded.
                try
                {
                    IStorageProvider provider = StorageProvider.ForPath(initialPath);
                    entries = provider.EnumerateFiles(initialPath, searchPattern ?? ResourceStringTable.GetString(20969), true);
                }
                catch (Exception ex)
                {
                    if (!NorreVik.SuppressLogs)
                    {
                        NorreVik.MainLog.WriteEntryWithId(string.Concat(new string[]
                        {
                            ResourceStringTable.GetString(20916),
                            sourceName,
                            ResourceStringTable.GetString(20859),
                            initialPath,
                            ResourceStringTable.GetString(20773),
                            ex.Message
                        }), EventLogEntryType.Warning, ConstantTable.GetValue(639));
                    }
                }

                if (entries == null)
                {
                    yield break;
                }

                // Trailing separators are trimmed so the relative path is cut cleanly. An entry
                // outside the root keeps its full path.
                string root = initialPath.TrimEnd('\\', '/');
                foreach (StorageEntry entry in entries)
                {
                    if (entry == null || string.IsNullOrEmpty(entry.FullPath))
                    {
                        continue;
                    }

                    string relativePath = entry.FullPath;
                    if (relativePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        relativePath = relativePath.Substring(root.Length).TrimStart('\\', '/');
                    }

                    // The loop stops before the last segment, which is the file name. Example:
                    // root R/data and entry R/data/obj/x.exe give the segments obj and x.exe. Only
                    // obj is compared, so an excluded name x.exe has no effect.
                    string[] segments = relativePath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    bool excluded = false;
                    for (int index = 0; index < segments.Length - 1; index++)
                    {
                        if (excludedNames.Contains(segments[index], StringComparer.OrdinalIgnoreCase))
                        {
                            excluded = true;
                            break;
                        }
                    }

                    if (excluded)
                    {
                        continue;
                    }

                    yield return entry.FullPath;
                }

                yield break;
            }

            // Subdirectories are pushed onto a stack, so the one pushed last is visited first. The
            // starting path is also checked against the excluded names.
            Stack<string> pending = new Stack<string>();
            pending.Push(initialPath);
            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                string directoryName = Path.GetFileName(directory);
                // This is logged even when SuppressLogs is set, and nothing beneath the excluded
                // directory is visited.
                if (excludedNames.Contains(directoryName, StringComparer.OrdinalIgnoreCase))
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(20760) + directory, EventLogEntryType.Information, ConstantTable.GetValue(298));
                    continue;
                }

                string[] files = null;
                try
                {
                    // GetFiles lists only this directory. If it fails, the directory's
                    // subdirectories are still pushed.
                    files = Directory.GetFiles(directory, searchPattern);
                }
                catch (Exception ex)
                {
                    if (!NorreVik.SuppressLogs)
                    {
                        NorreVik.MainLog.WriteEntryWithId(string.Concat(new string[]
                        {
                            ResourceStringTable.GetString(20916),
                            sourceName,
                            ResourceStringTable.GetString(20651),
                            directory,
                            ResourceStringTable.GetString(20773),
                            ex.Message
                        }), EventLogEntryType.Warning, ConstantTable.GetValue(639));
                    }
                }

                if (files != null && files.Length != 0)
                {
                    foreach (string file in files)
                    {
                        yield return file;
                    }
                }

                // The files array is reused for subdirectory paths. A failure here is ignored, so
                // that branch is not descended.
                try
                {
                    files = Directory.GetDirectories(directory);
                    foreach (string subDirectory in files)
                    {
                        pending.Push(subDirectory);
                    }
                }
                catch
                {
                }
            }
        }

        private static async Task ValidatePathsAsync(bool isVerbose)
        {
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                // This is set before any work, so the early return for an empty list leaves it
                // true.
                HasChanged = true;

                List<string> paths = new List<string>();
                foreach (ConnectionSettings settings in SharedLists.Items)
                {
                    if (settings.Entries == null)
                    {
                        continue;
                    }

                    foreach (RuleEntry entry in settings.Entries)
                    {
                        if (entry == null || string.IsNullOrEmpty(entry.Label))
                        {
                            continue;
                        }

                        // When isVerbose is set, inactive entries are left out.
                        if (isVerbose && !entry.IsActive)
                        {
                            continue;
                        }

                        // Duplicates are dropped case-insensitively, and the first spelling seen
                        // is kept.
                        if (!paths.Contains(entry.Label, StringComparer.OrdinalIgnoreCase))
                        {
                            paths.Add(entry.Label);
                        }
                    }
                }

                if (paths.Count == 0)
                {
                    if (!isVerbose)
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(22498), EventLogEntryType.Warning, ConstantTable.GetValue(640));
                    }
                    else
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(22354), EventLogEntryType.Information, ConstantTable.GetValue(641));
                    }

                    stopwatch.Stop();
                    return;
                }

                int successCount = 0;
                int failureCount = 0;
                int skippedCount = 0;

                foreach (string path in paths)
                {
                    PathCheck check = new PathCheck();
                    check.FilePath = path;
                    check.Exists = false;

                    // Each check runs on the thread pool but is awaited before the next one
                    // starts, so checks never overlap.
                    bool result = await Task.Run(new Func<bool>(check.CheckFile));
                    if (result)
                    {
                        successCount++;
                    }
                    else
                    {
                        failureCount++;
                    }

                    // A skipped path is a success whose file was not found, so skipped paths are
                    // counted in both totals. Example: the results true with Exists true, true
                    // with Exists false, and false give success 2, failure 1, skipped 1, so
                    // HasChanged becomes false.
                    if (result && !check.Exists)
                    {
                        skippedCount++;
                    }
                }

                if (failureCount > 0 || skippedCount > 0)
                {
                    HasChanged = false;
                }

                stopwatch.Stop();
                // The failure and skipped fragments appear only when their counts are nonzero.
                NorreVik.MainLog.WriteEntryWithId(string.Concat(new string[]
                {
                    ResourceStringTable.GetString(22217),
                    stopwatch.ElapsedMilliseconds.ToString(),
                    ResourceStringTable.GetString(22181),
                    successCount.ToString(),
                    ResourceStringTable.GetString(22174),
                    failureCount > 0 ? ResourceStringTable.GetString(22099) + failureCount.ToString() + ResourceStringTable.GetString(22022) : "",
                    skippedCount > 0 ? ResourceStringTable.GetString(22099) + skippedCount.ToString() + ResourceStringTable.GetString(23031) : "",
                    failureCount > 0 || skippedCount > 0 ? ResourceStringTable.GetString(22976) : "",
                    ResourceStringTable.GetString(22939)
                }), EventLogEntryType.Information, ConstantTable.GetValue(299));
            }
            catch (Exception ex)
            {
                // An exception at any step also clears HasChanged.
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(22894) + ex.Message, EventLogEntryType.Warning, ConstantTable.GetValue(640));
                HasChanged = false;
            }
        }
    }
}
