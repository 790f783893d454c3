using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using NorreVik.Uimp;
using Microsoft.Win32.SafeHandles;

namespace NorreVik
{
    // Captures per-user registry and file state into a zip archive with a manifest,
    // uploads it to the user state storage and retries pending uploads later.
    internal static partial class DocumentSync
    {
        // Lock objects per user, keyed by the upper-case user key.
        private static readonly ConcurrentDictionary<string, object> BackupUploadInProgress =
            new ConcurrentDictionary<string, object>();

        // Time of the last sync that proceeded, keyed by user.
        private static readonly ConcurrentDictionary<string, DateTime> BackupUploadLastProceededUtc =
            new ConcurrentDictionary<string, DateTime>();

        // Time of the last forced sync, keyed by user.
        private static readonly ConcurrentDictionary<string, DateTime> BackupUploadLastAdmittedUtc =
            new ConcurrentDictionary<string, DateTime>();

        // Set when the service stops; pending and new uploads are skipped.
        private static volatile bool BackupUploadStopRequested;

        // Number of uploads currently running.
        private static int BackupUploadOutstandingCount;

        private static string cachedVersion;

        // Reader limits for archived registry documents: no DTD and no external resolution.
        private static readonly XmlReaderSettings BackupSafeXmlReaderSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = ConstantTable.GetInt32(371)
        };

        internal static bool IsEnabled
        {
            get { return Settings2.IsTraceEnabled && Settings2.IsIndexed; }
        }

        // Restores the captured state of one document for the user of the given session.
        internal static void ProcessDocument(Guid documentId, XmlDocument document, string name,
            string userName, int sessionId, SessionRequest request, LogWriter log)
        {
            if (!IsEnabled) return;
            try
            {
                var rules = CaptureRuleLoader.LoadCaptureRules(document, name);
                if (rules.Count == 0)
                    return;

                var perUserContext = CreateContext(sessionId, userName, request);
                try
                {
                    if (perUserContext == null)
                        return;

                    ImpersonationContext context = perUserContext;
                    string key = ResourceStringTable.GetString(172095) + documentId.ToString();
                    RestoreDocument(context, key, name, rules, log, GetProcessNames(document));
                }
                finally
                {
                    // The context is disposed even when it was created and the method returns
                    // early.
                    perUserContext?.Dispose();
                }
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown to the caller.
                LogError(ConstantTable.GetInt32(59), string.Concat(
                    ResourceStringTable.GetString(173028), name,
                    ResourceStringTable.GetString(172998), userName,
                    ResourceStringTable.GetString(172985), e.Message));
            }
        }

        // Captures and uploads the state of one document for the user of the given session.
        internal static void ProcessDocumentAndReport(Guid documentId, XmlDocument document, string name,
            string userName, int sessionId, SessionRequest request, LogWriter log)
        {
            if (!IsEnabled) return;
            try
            {
                var rules = CaptureRuleLoader.LoadCaptureRules(document, name);
                if (rules.Count == 0)
                    return;

                var perUserContext = CreateContext(sessionId, userName, request);
                try
                {
                    if (perUserContext == null)
                        return;

                    ImpersonationContext context = perUserContext;
                    string key = ResourceStringTable.GetString(172946) + documentId.ToString();
                    CaptureAndUpload(context, key, ResourceStringTable.GetString(172943), documentId, name, rules, log,
                        ResourceStringTable.GetString(172939));
                }
                finally
                {
                    perUserContext?.Dispose();
                }
            }
            catch (Exception e)
            {
                LogError(ConstantTable.GetInt32(59), string.Concat(
                    ResourceStringTable.GetString(172919), name,
                    ResourceStringTable.GetString(172881), userName,
                    ResourceStringTable.GetString(172868), e.Message));
            }
        }

        // Captures every enabled site and every session document of the user and uploads them.
        // A forced run is rate limited; a normal run is skipped when the user synced recently.
        internal static void SyncFolder(int sessionId, string userName, SessionRequest request, LogWriter log, bool force)
        {
            if (!IsEnabled) return;
            try
            {
                // The host is the per-user key for locks, timestamps and the working folder. The
                // dictionaries key it upper-cased, so case does not matter.
                string host = request != null ? request.Host : null;
                if (string.IsNullOrEmpty(host))
                {
                    LogWarning(ConstantTable.GetInt32(109), string.Concat(
                        ResourceStringTable.GetString(174340), userName,
                        ResourceStringTable.GetString(174257), sessionId.ToString(),
                        ResourceStringTable.GetString(174244)));
                    return;
                }

                // A normal run is skipped inside the window. A forced run bypasses the window but
                // is limited separately below.
                if (!force && WasRecentlySynced(host, TimeSpan.FromMinutes(ConstantTable.GetDouble(10))))
                    return;

                if (force)
                {
                    DateTime lastForcedUtc;
                    // Forced runs are limited by the time of the last admitted forced run, not by
                    // the last sync of any kind.
                    if (BackupUploadLastAdmittedUtc.TryGetValue(host.ToUpperInvariant(), out lastForcedUtc) &&
                        DateTime.UtcNow - lastForcedUtc < TimeSpan.FromSeconds(ConstantTable.GetDouble(9)))
                    {
                        LogInformation(ConstantTable.GetInt32(1404), string.Concat(
                            ResourceStringTable.GetString(174202), userName,
                            ResourceStringTable.GetString(174257), sessionId.ToString(),
                            ResourceStringTable.GetString(174166),
                            Math.Round((DateTime.UtcNow - lastForcedUtc).TotalSeconds).ToString(),
                            ResourceStringTable.GetString(175102), ConstantTable.GetInt32(19).ToString(),
                            ResourceStringTable.GetString(175061)));
                        return;
                    }
                    BackupUploadLastAdmittedUtc[host.ToUpperInvariant()] = DateTime.UtcNow;
                }
                // The user's time is stamped before the work starts, so normal runs arriving
                // during this sync are skipped. It is stamped again after the work, so the window
                // counts from the end.
                BackupUploadLastProceededUtc[host.ToUpperInvariant()] = DateTime.UtcNow;

                Stopwatch stopwatch = Stopwatch.StartNew();
                List<string> results = new List<string>();

                ImpersonationContext context = CreateContext(sessionId, userName, request);
                try
                {
                    if (context == null)
                        return;

                    List<SyncItem> items = new List<SyncItem>();
                    foreach (CaptureSite site in GetActiveSites(context))
                    {
                        items.Add(new SyncItem
                        {
                            Id = ResourceStringTable.GetString(175043) + site.Id.ToString(),
                            Category = ResourceStringTable.GetString(175035),
                            DocumentId = site.Id,
                            FilePath = site.Name,
                            Documents = site.Rules,
                            Priority = 0
                        });
                    }

                    foreach (Guid sessionGuid in SessionMarkerStore.GetMatchingSessionIds(context.SourceName, context.SessionId, context.Revision))
                    {
                        try
                        {
                            // Session documents that are no longer registered are reported and
                            // skipped, not captured.
                            if (!PrelaunchManager.IsSessionRegistered(context.SourceName, sessionGuid))
                            {
                                results.Add(ResourceStringTable.GetString(175026) + sessionGuid.ToString() + ResourceStringTable.GetString(174995));
                                continue;
                            }
                            string documentPath;
                            if (!SettingsSync.TryResolveFile(ResourceStringTable.GetString(174922), sessionGuid, context.Label, out documentPath))
                            {
                                results.Add(ResourceStringTable.GetString(175026) + sessionGuid.ToString() + ResourceStringTable.GetString(174908));
                                continue;
                            }
                            XmlDocument sessionDocument = new XmlDocument();
                            sessionDocument.Load(documentPath);
                            XmlNode nameNode = sessionDocument.SelectSingleNode(ResourceStringTable.GetString(174860));
                            // Without a name node the session id is used as the display name.
                            string documentName = (nameNode != null ? nameNode.InnerText : null) ?? sessionGuid.ToString();
                            List<CaptureRule> rules = CaptureRuleLoader.LoadCaptureRules(sessionDocument, documentName);
                            if (rules.Count == 0)
                                continue;
                            items.Add(new SyncItem
                            {
                                Id = ResourceStringTable.GetString(175026) + sessionGuid.ToString(),
                                Category = ResourceStringTable.GetString(174839),
                                DocumentId = sessionGuid,
                                FilePath = documentName,
                                Documents = rules,
                                Priority = 1
                            });
                        }
                        catch (Exception e)
                        {
                            // A failing session document is reported and the loop moves to the
                            // next one.
                            results.Add(ResourceStringTable.GetString(175026) + sessionGuid.ToString() + ResourceStringTable.GetString(174835) + e.Message);
                        }
                    }

                    // Size is the length of the archive from the previous run, or 0 when there is
                    // none.
                    foreach (SyncItem item in items)
                        item.Size = GetFileLength(context.GetPath(item.Id + ResourceStringTable.GetString(174830)));

                    // Sites come before session documents, then smaller previous archives before
                    // larger ones, then by name. A site with no archive yet (0) goes before one
                    // with a 2 MB archive.
                    foreach (SyncItem item in items.OrderBy(i => i.Priority).ThenBy(i => i.Size).ThenBy(i => i.FilePath))
                    {
                        string outcome = CaptureAndUpload(context, item.Id, item.Category, item.DocumentId, item.FilePath,
                            item.Documents, log, ResourceStringTable.GetString(174827));
                        results.Add(item.FilePath + ResourceStringTable.GetString(174818) + item.Id +
                            ResourceStringTable.GetString(174813) + outcome);
                    }
                }
                finally
                {
                    context?.Dispose();
                }

                // Not reached when no context could be made, because that path returns from inside
                // the try.
                BackupUploadLastProceededUtc[host.ToUpperInvariant()] = DateTime.UtcNow;
                stopwatch.Stop();
                LogInformation(force ? ConstantTable.GetInt32(1404) : ConstantTable.GetInt32(70), string.Concat(
                    force ? ResourceStringTable.GetString(174756) : ResourceStringTable.GetString(174809),
                    ResourceStringTable.GetString(174734), userName,
                    ResourceStringTable.GetString(174257), sessionId.ToString(),
                    ResourceStringTable.GetString(174721),
                    stopwatch.Elapsed.TotalSeconds.ToString(ResourceStringTable.GetString(174704)),
                    ResourceStringTable.GetString(174700),
                    results.Count == 0 ? ResourceStringTable.GetString(174690) : string.Join(ResourceStringTable.GetString(174695), results)));
            }
            catch (Exception e)
            {
                LogError(ConstantTable.GetInt32(1405), string.Concat(ResourceStringTable.GetString(174340), userName,
                    ResourceStringTable.GetString(174670), e.Message));
            }
        }

        /// <summary>
        /// An empty user never counts as synced. The key is upper-cased as in SyncFolder.
        /// </summary>
        internal static bool WasRecentlySynced(string user, TimeSpan window)
        {
            if (string.IsNullOrEmpty(user))
                return false;
            DateTime lastUtc;
            if (BackupUploadLastProceededUtc.TryGetValue(user.ToUpperInvariant(), out lastUtc))
                return DateTime.UtcNow - lastUtc < window;
            return false;
        }

        // Retries the pending uploads in every user folder that is not busy.
        internal static void CleanupStaleFolders()
        {
            if (!IsEnabled || BackupUploadStopRequested)
                return;
            try
            {
                string root = ServiceFileManager.TempDirectory;
                if (!Directory.Exists(root))
                    return;
                foreach (string folder in Directory.GetDirectories(root))
                {
                    if (BackupUploadStopRequested)
                        return;
                    // Only folders that hold at least one file matching the pattern are visited.
                    if (Directory.EnumerateFiles(folder, ResourceStringTable.GetString(175816)).Any())
                    {
                        // The folder name is the host, and CaptureAndUpload locks on the host.
                        // GetLock upper-cases both, so they share one lock object. TryEnter skips
                        // a busy folder instead of waiting behind a capture.
                        object lockObject = GetLock(Path.GetFileName(folder));
                        if (Monitor.TryEnter(lockObject))
                        {
                            try
                            {
                                // A null key retries every pending file in the folder.
                                RetryPendingUploads(folder, null);
                            }
                            finally
                            {
                                Monitor.Exit(lockObject);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogError(ConstantTable.GetInt32(59), ResourceStringTable.GetString(164170) + e.Message);
            }
        }

        // Stops new uploads and waits a bounded time for running ones to finish.
        internal static void WaitForIdle()
        {
            // The flag is set first so no new upload starts while the wait runs. It is never
            // cleared here.
            BackupUploadStopRequested = true;
            DateTime deadline = DateTime.UtcNow.AddSeconds(ConstantTable.GetDouble(15));
            // CompareExchange with 0 and 0 is an atomic read of the counter. The deadline bounds
            // the wait, so this returns even while uploads are still running.
            while (Interlocked.CompareExchange(ref BackupUploadOutstandingCount, 0, 0) > 0 && DateTime.UtcNow < deadline)
                Thread.Sleep(ConstantTable.GetInt32(205));
        }

        // Restores registry documents and file entries from a captured archive.
        private static void RestoreArchiveContents(ZipArchive archive, List<CaptureRule> rules, ImpersonationContext context, ImportOptions options)
        {
            // Registry documents are restored before files. Each rule's failure is recorded and
            // the remaining rules still run.
            foreach (CaptureRule rule in rules.Where(r => r.Kind == CaptureRuleKind.Registry))
            {
                try
                {
                    ZipArchiveEntry entry = archive.GetEntry(ResourceStringTable.GetString(185032) + rule.Id.ToString() + ResourceStringTable.GetString(185026));
                    if (entry == null)
                        continue;
                    // An entry over the per-entry limit is counted as skipped, not as an error. It
                    // is the same limit ValidateArchive applies.
                    if (entry.Length > ConstantTable.GetInt32(1388))
                    {
                        options.SkippedCount += 1;
                        continue;
                    }
                    XmlDocument document = new XmlDocument();
                    using (Stream stream = entry.Open())
                    using (XmlReader reader = XmlReader.Create(stream, BackupSafeXmlReaderSettings))
                    {
                        document.Load(reader);
                    }
                    RegistryXmlSerializer.ImportKeysFromXml(context.SourceName, rule, document, options);
                }
                catch (Exception e)
                {
                    options.Errors.Add(rule.Pattern + ResourceStringTable.GetString(185023) + e.Message);
                }
            }

            foreach (CaptureRule rule in rules.Where(r => r.Kind != CaptureRuleKind.Registry))
            {
                try
                {
                    ArchiveWriter.ExtractArchive(archive, rule, context.AccessHandle, options);
                }
                catch (Exception e)
                {
                    options.Errors.Add(rule.Pattern + ResourceStringTable.GetString(185023) + e.Message);
                }
            }
        }

        // Restores one document from the user's stored state once per logon: not while one of its
        // processes runs, and not when the archive fails its checks.
        private static void RestoreDocument(ImpersonationContext context, string key, string name, List<CaptureRule> rules,
            LogWriter log, List<string> processNames)
        {
            object lockObject = GetLock(context.SourceName);
            lock (lockObject)
            {
                string markerPath = context.GetPath(key + ResourceStringTable.GetString(186285));
                DeleteStaleRestoreMarker(context, markerPath);
                if (File.Exists(markerPath))
                    return;
                string running = FindRunningProcess(processNames, context.SessionId);
                if (running != null)
                {
                    LogWarning(ConstantTable.GetInt32(109), "Restore of " + name + " for " + context.Label + " skipped: " + running + " is running");
                    return;
                }
                string statePath = UserStateStorage.BuildStatePath(context.Label, key);
                if (statePath == null)
                    return;

                string downloadPath = context.GetPath(key + ResourceStringTable.GetString(182204));
                string plainPath = downloadPath;
                try
                {
                    CaptureManifest manifest = UserStateStorage.ReadStateFile(statePath, downloadPath);
                    if (manifest == null)
                        return;
                    long size;
                    if (!string.Equals(UserStateStorage.ComputeFileHash(downloadPath, out size), manifest.Sha256, StringComparison.OrdinalIgnoreCase) || size != manifest.SizeBytes)
                    {
                        LogWarning(ConstantTable.GetInt32(1418), "Stored state of " + name + " for " + context.Label + " does not match its manifest");
                        return;
                    }
                    if (manifest.Encrypted)
                    {
                        CredentialStore.Load(ServiceFileManager.ConfigCopyPath);
                        CredentialRecord credential = manifest.KeyId.HasValue ? CredentialStore.Find(manifest.KeyId.Value) : null;
                        if (credential == null)
                        {
                            LogWarning(ConstantTable.GetInt32(1285), "No key for the stored state of " + name + " for " + context.Label);
                            return;
                        }
                        plainPath = downloadPath + ResourceStringTable.GetString(186213);
                        FileCopier.DecryptFile(downloadPath, plainPath, credential.Data, context.SourceName, key);
                    }

                    ImportOptions options = new ImportOptions();
                    using (ZipArchive archive = ZipFile.OpenRead(plainPath))
                    {
                        string reason;
                        if (!ValidateArchive(archive, out reason))
                        {
                            LogWarning(ConstantTable.GetInt32(1418), "Stored state of " + name + " for " + context.Label + " refused: " + reason);
                            return;
                        }
                        context.RunAsUser(() => RestoreArchiveContents(archive, rules, context, options));
                    }
                    WriteRestoreMarker(context, key, markerPath);
                    WriteLog(log, "Restored " + name);
                    LogInformation(ConstantTable.GetInt32(70), string.Concat("Restored ", name, " for ", context.Label, ": ",
                        options.KeyCount.ToString(), " keys, ", options.ValueCount.ToString(), " values, ", options.FileCount.ToString(), " files, ",
                        options.SkippedCount.ToString(), " skipped",
                        options.Errors.Count == 0 ? "" : "; errors: " + string.Join("; ", options.Errors)));
                }
                finally
                {
                    DeleteFileQuietly(downloadPath);
                    DeleteFileQuietly(plainPath);
                }
            }
        }

        // Records a restore for the current session, in the marker store and in a local marker file.
        private static void WriteRestoreMarker(ImpersonationContext context, string key, string markerPath)
        {
            RecordMarker(context, key, UserStateMarkerOutcome.Restored);
            // The marker store entry is written first. A failed local marker file is ignored.
            try
            {
                File.WriteAllText(markerPath, string.Concat(
                    context.Revision.ToString(CultureInfo.InvariantCulture),
                    ResourceStringTable.GetString(184919),
                    context.SessionId.ToString(CultureInfo.InvariantCulture),
                    ResourceStringTable.GetString(184919),
                    DateTime.UtcNow.ToString(ResourceStringTable.GetString(184913))));
            }
            catch
            {
            }
        }

        // True when the marker file belongs to the current session, or cannot be read or parsed.
        private static bool IsRestoredInCurrentSession(ImpersonationContext context, string markerPath)
        {
            string content;
            try
            {
                if (!File.Exists(markerPath))
                    return false;
                content = File.ReadAllText(markerPath);
            }
            catch
            {
                // An unreadable marker counts as restored this session, so the capture is not
                // uploaded.
                return true;
            }
            // Fields are read as login ticks, then session id. Anything after them is ignored.
            string[] parts = (content ?? "").Split(new[] { (char)ConstantTable.GetInt32(771) });
            long loginTicks;
            int sessionId;
            if (parts.Length >= 2 &&
                long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out loginTicks) &&
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sessionId))
            {
                return SessionMarkerStore.MatchesSession(new SessionMarker { LoginTicks = loginTicks, SessionId = sessionId }, context.SessionId, context.Revision);
            }
            // A marker with too few fields or non-numeric values is treated the same as an
            // unreadable one.
            return true;
        }

        private static void DeleteStaleRestoreMarker(ImpersonationContext context, string markerPath)
        {
            // Only a marker from another session is removed. Unreadable or malformed markers are
            // kept, because they count as current.
            if (File.Exists(markerPath) && !IsRestoredInCurrentSession(context, markerPath))
                DeleteFileQuietly(markerPath);
        }

        // Checks the entry count, the size of each entry and the total size of an archive.
        private static bool ValidateArchive(ZipArchive archive, out string reason)
        {
            reason = null;
            // The entry count is checked before any entry is walked.
            if (archive.Entries.Count > ConstantTable.GetInt32(1389))
            {
                reason = string.Concat(ResourceStringTable.GetString(184841), archive.Entries.Count.ToString(),
                    ResourceStringTable.GetString(185796), ConstantTable.GetInt32(1389).ToString());
                return false;
            }

            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (entry.Length > ConstantTable.GetInt32(1388))
                {
                    reason = string.Concat(
                        ResourceStringTable.GetString(185480), entry.FullName,
                        ResourceStringTable.GetString(185455),
                        (entry.Length / ConstantTable.GetInt32(371) / ConstantTable.GetInt32(371)).ToString(),
                        ResourceStringTable.GetString(185444), ConstantTable.GetInt32(205).ToString(),
                        ResourceStringTable.GetString(185414));
                    return false;
                }
                // Lengths are uncompressed sizes, summed as a running total. The check fails at
                // the first entry that pushes the total over the limit.
                total += entry.Length;
                if (total > ConstantTable.GetInt32(7))
                {
                    reason = string.Concat(ResourceStringTable.GetString(185410), ConstantTable.GetInt32(371).ToString(),
                        ResourceStringTable.GetString(185390));
                    return false;
                }
            }
            return true;
        }

        // Builds the archive as the user, writes the manifest and uploads both.
        private static string CaptureAndUpload(ImpersonationContext context, string key, string category, Guid documentId,
            string name, List<CaptureRule> rules, LogWriter log, string trigger)
        {
            object lockObject = GetLock(context.SourceName);
            lock (lockObject)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                WriteLog(log, ResourceStringTable.GetString(186155) + name);

                string tempZipPath = context.GetPath(key + ResourceStringTable.GetString(182204));
                string zipPath = context.GetPath(key + ResourceStringTable.GetString(186213));
                string manifestPath = context.GetPath(key + ResourceStringTable.GetString(182197));
                string pendingPath = context.GetPath(key + ResourceStringTable.GetString(186283));
                string markerPath = context.GetPath(key + ResourceStringTable.GetString(186285));
                // The restore marker is read before capturing. When it shows a restore in this
                // session, or cannot be read or parsed, the archive and manifest are still written
                // locally, but no pending marker is written and nothing is uploaded.
                bool restoredInSession = IsRestoredInCurrentSession(context, markerPath);

                ExportSettings report = new ExportSettings();
                bool aborted = false;
                List<string> errors = new List<string>();
                List<ResultEntry> records = new List<ResultEntry>();
                int entryCount = 0;

                try
                {
                    // FileMode.Create truncates a temporary archive left by an earlier failed run.
                    // The archive is disposed at the end of this block, which writes the zip
                    // central directory before the file is moved, encrypted or hashed.
                    using (FileStream fileStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Create, false))
                    {
                        // Registry keys and files are read under the user's token when there is
                        // one. Otherwise they are read as the service.
                        context.RunAsUser(() =>
                        {
                            foreach (CaptureRule rule in rules.Where(r => r.Kind == CaptureRuleKind.Registry))
                            {
                                ResultEntry record = CreateResultEntry(rule);
                                try
                                {
                                    XmlDocument export = RegistryXmlSerializer.ExportKeyToXml(context.SourceName, rule, report, record);
                                    if (report.Cancelled)
                                    {
                                        // The return leaves only the lambda. The archive is still
                                        // disposed, and the abort is handled after the block by
                                        // deleting the temporary file.
                                        aborted = true;
                                        return;
                                    }
                                    if (export != null)
                                    {
                                        using (Stream entryStream = archive.CreateEntry(
                                            ResourceStringTable.GetString(150513) + rule.Id.ToString() + ResourceStringTable.GetString(150488),
                                            CompressionLevel.Optimal).Open())
                                        {
                                            export.Save(entryStream);
                                        }
                                        entryCount++;
                                    }
                                }
                                catch (Exception e)
                                {
                                    errors.Add(rule.Pattern + ResourceStringTable.GetString(150485) + e.Message);
                                }
                                // A record is kept even when its rule threw, so status and
                                // warnings are still reported. A rule that aborts the capture adds
                                // no record.
                                records.Add(record);
                            }

                            foreach (CaptureRule rule in rules.Where(r => r.Kind != CaptureRuleKind.Registry))
                            {
                                ResultEntry record = CreateResultEntry(rule);
                                try
                                {
                                    if (!ArchiveWriter.AddPathToArchive(archive, rule, context.AccessHandle, report, record))
                                    {
                                        aborted = true;
                                        return;
                                    }
                                    // entryCount adds registry documents and file items together.
                                    // Zero means nothing was captured at all.
                                    entryCount += record.ItemCount;
                                }
                                catch (Exception e)
                                {
                                    errors.Add(rule.Pattern + ResourceStringTable.GetString(150485) + e.Message);
                                }
                                records.Add(record);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    LogError(ConstantTable.GetInt32(1405), string.Concat(
                        ResourceStringTable.GetString(182180), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(182150), context.Label,
                        ResourceStringTable.GetString(182138), e.Message));
                    DeleteFileQuietly(tempZipPath);
                    return ResourceStringTable.GetString(182124);
                }

                if (aborted)
                {
                    LogWarning(ConstantTable.GetInt32(1414), string.Concat(
                        ResourceStringTable.GetString(182123), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(182150), context.Label,
                        ResourceStringTable.GetString(182095), report.CancelReason,
                        ResourceStringTable.GetString(182078)));
                    DeleteFileQuietly(tempZipPath);
                    return ResourceStringTable.GetString(181983);
                }

                foreach (ResultEntry record in records.Where(r => r.Status != null))
                {
                    int eventId = record.Status.IndexOf(ResourceStringTable.GetString(181975), StringComparison.OrdinalIgnoreCase) >= 0
                        ? ConstantTable.GetInt32(1415)
                        : ConstantTable.GetInt32(109);
                    LogWarning(eventId, string.Concat(
                        ResourceStringTable.GetString(181967), record.Path,
                        ResourceStringTable.GetString(181945), name,
                        ResourceStringTable.GetString(181936), context.Label,
                        ResourceStringTable.GetString(181912), record.Status));
                }

                List<string> warnings = records.SelectMany(r => r.Warnings).ToList();
                if (warnings.Count > 0)
                {
                    // Only the first `shown` warnings are listed. With 25 warnings and N shown, N
                    // are joined and the remaining 25 - N are given as a count.
                    int shown = ConstantTable.GetInt32(110);
                    LogWarning(ConstantTable.GetInt32(1416), string.Concat(
                        warnings.Count.ToString(),
                        ResourceStringTable.GetString(181915), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(181897), context.Label,
                        ResourceStringTable.GetString(181867),
                        string.Join(ResourceStringTable.GetString(181807), warnings.Take(shown)),
                        warnings.Count <= shown
                            ? ""
                            : string.Concat(ResourceStringTable.GetString(181802), (warnings.Count - shown).ToString(), ResourceStringTable.GetString(181798))));
                }

                List<string> failures = new List<string>(errors);
                // Exceptions plus every status other than the one accepted value count as
                // failures. Any single failure discards the whole archive, not just that rule.
                failures.AddRange(records
                    .Where(r => r.Status != null && !string.Equals(r.Status, ResourceStringTable.GetString(149633), StringComparison.Ordinal))
                    .Select(r => r.Path + ResourceStringTable.GetString(149547) + r.Status));
                if (failures.Count > 0)
                {
                    LogError(ConstantTable.GetInt32(1405), string.Concat(
                        ResourceStringTable.GetString(182123), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(182150), context.Label,
                        ResourceStringTable.GetString(181789), failures.Count.ToString(),
                        ResourceStringTable.GetString(181771),
                        string.Join(ResourceStringTable.GetString(181807), failures),
                        ResourceStringTable.GetString(182714)));
                    DeleteFileQuietly(tempZipPath);
                    return ResourceStringTable.GetString(182124);
                }

                // An empty capture is not uploaded. The earlier archive, manifest and pending
                // marker stay as they were, because they are only replaced further down.
                if (entryCount == 0)
                {
                    LogInformation(ConstantTable.GetInt32(1417), string.Concat(
                        ResourceStringTable.GetString(182123), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(182150), context.Label,
                        ResourceStringTable.GetString(182655)));
                    DeleteFileQuietly(tempZipPath);
                    return ResourceStringTable.GetString(182556);
                }

                DateTime capturedUtc = DateTime.UtcNow;
                Guid? keyId = null;
                // The archive is encrypted only when Settings2.IsLocalOnly is set. The manifest
                // records whether it was encrypted and with which key id.
                bool encrypt = Settings2.IsLocalOnly;
                try
                {
                    CredentialRecord credential = null;
                    if (encrypt)
                    {
                        CredentialStore.Load(ServiceFileManager.ConfigCopyPath);
                        credential = CredentialStore.Latest;
                        // Without a credential the run stops before any existing archive or
                        // pending marker is touched.
                        if (credential == null)
                        {
                            LogWarning(ConstantTable.GetInt32(1285), string.Concat(
                                ResourceStringTable.GetString(182123), name,
                                ResourceStringTable.GetString(182154), key,
                                ResourceStringTable.GetString(182150), context.Label,
                                ResourceStringTable.GetString(182527)));
                            DeleteFileQuietly(tempZipPath);
                            return ResourceStringTable.GetString(182286);
                        }
                    }

                    // The pending marker is removed before the archive is replaced. If the process
                    // stops before the new marker is written, a retry pass never pairs an old
                    // marker with a half-replaced archive or manifest.
                    DeleteFileQuietly(pendingPath);
                    if (encrypt)
                    {
                        // File.Move and the encrypted write need the destination gone. The
                        // previous archive is removed only after the capture has passed every
                        // check above.
                        DeleteFileQuietly(zipPath);
                        FileCopier.EncryptFile(tempZipPath, zipPath, credential.Data, credential.Id, context.SourceName, key);
                        keyId = credential.Id;
                        // The plain temporary archive is removed only after encryption has
                        // finished. If encryption throws, the catch below removes it.
                        DeleteFileQuietly(tempZipPath);
                    }
                    else
                    {
                        DeleteFileQuietly(zipPath);
                        File.Move(tempZipPath, zipPath);
                    }

                    long sizeBytes;
                    CaptureManifest manifest = new CaptureManifest
                    {
                        Scope = category,
                        ScopeId = documentId,
                        UserSid = context.SourceName,
                        UserAccount = context.Label,
                        CapturedUtc = capturedUtc,
                        SessionLogonUtc = context.Timestamp,
                        Machine = Environment.MachineName,
                        AgentVersion = AgentVersion,
                        Sha256 = UserStateStorage.ComputeFileHash(zipPath, out sizeBytes),
                        SizeBytes = sizeBytes,
                        Encrypted = encrypt,
                        KeyId = keyId,
                        Trigger = trigger
                    };
                    manifest.Rules = records.Select(r => new RuleSummary
                    {
                        RuleId = r.RuleId,
                        Kind = r.Kind,
                        Path = r.Path,
                        ItemCount = r.ItemCount,
                        ByteCount = r.ByteCount,
                        SkippedFiles = r.Warnings.Take(ConstantTable.GetInt32(13)).ToList()
                    }).ToList();
                    UserStateStorage.WriteStateToPath(manifestPath, manifest);
                }
                catch (Exception e)
                {
                    LogError(ConstantTable.GetInt32(1405), string.Concat(
                        ResourceStringTable.GetString(183172), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(182150), context.Label,
                        ResourceStringTable.GetString(182138), e.Message,
                        ResourceStringTable.GetString(183136)));
                    // On any failure all four files are removed, so no partial archive, manifest
                    // or pending marker stays behind for a retry pass to pick up.
                    DeleteFileQuietly(tempZipPath);
                    DeleteFileQuietly(zipPath);
                    DeleteFileQuietly(manifestPath);
                    DeleteFileQuietly(pendingPath);
                    return ResourceStringTable.GetString(182124);
                }

                long archiveSize = GetFileLength(zipPath);
                if (restoredInSession)
                {
                    LogWarning(ConstantTable.GetInt32(1418), string.Concat(
                        ResourceStringTable.GetString(182978), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(182150), context.Label,
                        ResourceStringTable.GetString(182958), entryCount.ToString(),
                        ResourceStringTable.GetString(182942), FormatSize(archiveSize),
                        ResourceStringTable.GetString(182929), zipPath,
                        ResourceStringTable.GetString(182797)));
                    return ResourceStringTable.GetString(183751);
                }

                try
                {
                    // The pending marker is written before the upload. If the upload fails or is
                    // skipped, CleanupStaleFolders finds the marker and retries. UploadState
                    // deletes it only after a successful write. If this write fails, that retry
                    // does not happen.
                    File.WriteAllText(pendingPath, capturedUtc.ToString(ResourceStringTable.GetString(183733)));
                }
                catch
                {
                }
                WriteLog(log, ResourceStringTable.GetString(183735) + name);
                stopwatch.Stop();

                bool superseded;
                // A fresh capture passes zero tolerance. Retries pass a configured tolerance to
                // the same storage comparison.
                bool uploaded = UploadState(context.Label, key, zipPath, manifestPath, pendingPath, capturedUtc, TimeSpan.Zero,
                    ConstantTable.GetInt32(1417), string.Concat(
                        ResourceStringTable.GetString(183700), name,
                        ResourceStringTable.GetString(182154), key,
                        ResourceStringTable.GetString(182150), context.Label,
                        ResourceStringTable.GetString(181912), entryCount.ToString(),
                        ResourceStringTable.GetString(182942), FormatSize(archiveSize),
                        encrypt ? ResourceStringTable.GetString(183663) : "",
                        ResourceStringTable.GetString(183644), trigger,
                        ResourceStringTable.GetString(183639),
                        stopwatch.Elapsed.TotalSeconds.ToString(ResourceStringTable.GetString(183445)),
                        ResourceStringTable.GetString(184312)),
                    out superseded);
                // Three outcomes: superseded by a newer stored copy, uploaded, or left pending.
                return superseded
                    ? ResourceStringTable.GetString(184284)
                    : uploaded ? ResourceStringTable.GetString(184298) : ResourceStringTable.GetString(184306);
            }
        }

        private static ResultEntry CreateResultEntry(CaptureRule rule)
        {
            return new ResultEntry { RuleId = rule.Id, Kind = rule.Kind.ToString(), Path = rule.Pattern };
        }

        // Writes the archive and manifest to the user's state storage. A newer state already
        // in storage moves the pending marker aside and reports the upload as superseded.
        private static bool UploadState(string userAccount, string key, string zipPath, string manifestPath, string pendingPath,
            DateTime capturedUtc, TimeSpan tolerance, int eventId, string message, out bool superseded)
        {
            superseded = false;
            // While stopping, no upload starts. The pending marker stays for a later retry.
            if (BackupUploadStopRequested)
            {
                LogWarning(ConstantTable.GetInt32(1418), string.Concat(
                    ResourceStringTable.GetString(211383), key,
                    ResourceStringTable.GetString(211353), userAccount,
                    ResourceStringTable.GetString(211340)));
                return false;
            }

            // The counter is raised only after the stop check and lowered in finally, so
            // WaitForIdle sees every upload that got past the check.
            Interlocked.Increment(ref BackupUploadOutstandingCount);
            try
            {
                string statePath = UserStateStorage.BuildStatePath(userAccount, key);
                if (statePath == null)
                {
                    LogWarning(ConstantTable.GetInt32(1408), string.Concat(
                        ResourceStringTable.GetString(211258), key,
                        ResourceStringTable.GetString(211242), userAccount,
                        ResourceStringTable.GetString(211228)));
                    return false;
                }

                DateTime? existingUtc;
                // Only Conflict is handled here. Any other result counts as success and removes
                // the pending marker.
                if (UserStateStorage.WriteStateFile(statePath, zipPath, manifestPath, capturedUtc, tolerance, out existingUtc) == UserStateWriteResult.Conflict)
                {
                    // An older conflict file for the key is removed first because File.Move fails
                    // when the destination exists. If the move still fails, the pending marker is
                    // deleted so the superseded state is not retried.
                    string conflictPath = Path.Combine(Path.GetDirectoryName(pendingPath), key + ResourceStringTable.GetString(211128));
                    DeleteFileQuietly(conflictPath);
                    try
                    {
                        File.Move(pendingPath, conflictPath);
                    }
                    catch
                    {
                        DeleteFileQuietly(pendingPath);
                    }
                    LogWarning(ConstantTable.GetInt32(1419), string.Concat(
                        ResourceStringTable.GetString(211116), key,
                        ResourceStringTable.GetString(211353), userAccount,
                        ResourceStringTable.GetString(211094), capturedUtc.ToString(ResourceStringTable.GetString(211082)),
                        ResourceStringTable.GetString(211076), Environment.MachineName,
                        ResourceStringTable.GetString(211073),
                        existingUtc.HasValue ? existingUtc.Value.ToString(ResourceStringTable.GetString(211082)) : ResourceStringTable.GetString(211021),
                        ResourceStringTable.GetString(211013), Path.GetFileName(conflictPath),
                        ResourceStringTable.GetString(210967)));
                    superseded = true;
                    return true;
                }

                DeleteFileQuietly(pendingPath);
                LogInformation(eventId, message);
                return true;
            }
            catch (ServiceException e)
            {
                // Every storage error returns false and leaves the pending marker in place. Fatal,
                // retryable and other errors differ only in the event logged.
                if (e.IsFatal)
                {
                    LogWarning(ConstantTable.GetInt32(1408), string.Concat(
                        ResourceStringTable.GetString(211258), key,
                        ResourceStringTable.GetString(211242), userAccount,
                        ResourceStringTable.GetString(210961), e.Message,
                        ResourceStringTable.GetString(211916)));
                    return false;
                }
                LogWarning(e.IsRetryable ? ConstantTable.GetInt32(1410) : ConstantTable.GetInt32(1418), string.Concat(
                    ResourceStringTable.GetString(211258), key,
                    ResourceStringTable.GetString(211242), userAccount,
                    ResourceStringTable.GetString(212470),
                    e.IsRetryable ? ResourceStringTable.GetString(212134) : ResourceStringTable.GetString(212353),
                    ResourceStringTable.GetString(212112), e.Message));
                return false;
            }
            catch (Exception e)
            {
                LogWarning(ConstantTable.GetInt32(1418), string.Concat(
                    ResourceStringTable.GetString(211258), key,
                    ResourceStringTable.GetString(211242), userAccount,
                    ResourceStringTable.GetString(212047), e.Message));
                return false;
            }
            finally
            {
                Interlocked.Decrement(ref BackupUploadOutstandingCount);
            }
        }

        // Uploads the pending archives of one user folder, optionally only the one for the given key.
        private static void RetryPendingUploads(string folder, string key)
        {
            string[] pending;
            try
            {
                pending = Directory.GetFiles(folder, ResourceStringTable.GetString(212956));
            }
            catch
            {
                return;
            }

            for (int index = 0; index < pending.Length; index++)
            {
                string pendingPath = pending[index];
                if (BackupUploadStopRequested)
                    return;

                // The pending file name without extension is the key that names the archive, the
                // manifest and the storage path. The optional filter compares it ignoring case.
                string name = Path.GetFileNameWithoutExtension(pendingPath);
                if (key != null && !name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    continue;

                string zipPath = Path.Combine(folder, name + ResourceStringTable.GetString(212950));
                string manifestPath = Path.Combine(folder, name + ResourceStringTable.GetString(212947));
                // A marker without both its archive and its manifest cannot be uploaded, so the
                // marker alone is dropped.
                if (!File.Exists(zipPath) || !File.Exists(manifestPath))
                {
                    DeleteFileQuietly(pendingPath);
                    continue;
                }

                CaptureManifest manifest = null;
                try
                {
                    manifest = UserStateStorage.ReadStateFromPath(manifestPath);
                }
                catch
                {
                }
                // An unreadable manifest, or one without an account, drops the pending marker. The
                // archive stays.
                if (manifest == null || string.IsNullOrEmpty(manifest.UserAccount))
                {
                    LogWarning(ConstantTable.GetInt32(1418), ResourceStringTable.GetString(212930) + pendingPath + ResourceStringTable.GetString(212897));
                    DeleteFileQuietly(pendingPath);
                    continue;
                }

                string statePath = UserStateStorage.BuildStatePath(manifest.UserAccount, name);
                if (statePath == null)
                {
                    LogWarning(ConstantTable.GetInt32(1408), ResourceStringTable.GetString(212853));
                    // The whole folder is stopped here. The remaining pending files keep their
                    // markers for a later pass.
                    return;
                }

                DateTime? storedUtc;
                try
                {
                    storedUtc = UserStateStorage.GetStateTimestamp(statePath);
                }
                catch (ServiceException e)
                {
                    LogWarning(e.IsFatal ? ConstantTable.GetInt32(1408) : e.IsRetryable ? ConstantTable.GetInt32(1410) : ConstantTable.GetInt32(1418),
                        ResourceStringTable.GetString(212746) + manifest.UserAccount + ResourceStringTable.GetString(212706) + e.Message);
                    // A storage error ends this folder's pass. Pending files not yet reached keep
                    // their markers.
                    break;
                }
                catch (Exception e)
                {
                    LogWarning(ConstantTable.GetInt32(1418),
                        ResourceStringTable.GetString(212746) + manifest.UserAccount + ResourceStringTable.GetString(212706) + e.Message);
                    break;
                }

                // The stored copy wins unless the local capture is later than it by more than the
                // margin. A capture made within the margin after the stored one is treated as
                // superseded, not uploaded.
                if (storedUtc.HasValue && manifest.CapturedUtc <= storedUtc.Value.AddMinutes(ConstantTable.GetDouble(20)))
                {
                    // An older superseded file for the same name is removed first because
                    // File.Move fails when the destination exists. If the move fails, the pending
                    // marker is deleted so the state is not offered again.
                    string supersededPath = Path.Combine(folder, name + ResourceStringTable.GetString(212677));
                    DeleteFileQuietly(supersededPath);
                    try
                    {
                        File.Move(pendingPath, supersededPath);
                    }
                    catch
                    {
                        DeleteFileQuietly(pendingPath);
                    }
                    LogWarning(ConstantTable.GetInt32(1419), string.Concat(
                        ResourceStringTable.GetString(212665), name,
                        ResourceStringTable.GetString(212635), manifest.UserAccount,
                        ResourceStringTable.GetString(212622), manifest.CapturedUtc.ToString(ResourceStringTable.GetString(212610)),
                        ResourceStringTable.GetString(212604), manifest.Machine,
                        ResourceStringTable.GetString(212601), storedUtc.Value.ToString(ResourceStringTable.GetString(212610)),
                        ResourceStringTable.GetString(212549), Path.GetFileName(supersededPath),
                        ResourceStringTable.GetString(212503)));
                    continue;
                }

                string hash;
                long size;
                try
                {
                    hash = UserStateStorage.ComputeFileHash(zipPath, out size);
                }
                catch (Exception e)
                {
                    LogWarning(ConstantTable.GetInt32(1418), string.Concat(
                        ResourceStringTable.GetString(212930), pendingPath,
                        ResourceStringTable.GetString(212497), e.Message,
                        ResourceStringTable.GetString(205311)));
                    DeleteFileQuietly(pendingPath);
                    continue;
                }

                // A size or hash mismatch with the manifest drops only the pending marker. The
                // archive and manifest stay on disk but are no longer retried.
                if (size != manifest.SizeBytes || !string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    LogWarning(ConstantTable.GetInt32(1418), string.Concat(
                        ResourceStringTable.GetString(212930), pendingPath,
                        ResourceStringTable.GetString(205259), size.ToString(),
                        ResourceStringTable.GetString(205207), manifest.SizeBytes.ToString(),
                        ResourceStringTable.GetString(205185)));
                    DeleteFileQuietly(pendingPath);
                }
                else
                {
                    bool superseded;
                    // The result is ignored. On failure UploadState leaves the pending marker, so
                    // the next cleanup pass tries again.
                    UploadState(manifest.UserAccount, name, zipPath, manifestPath, pendingPath, manifest.CapturedUtc,
                        TimeSpan.FromMinutes(ConstantTable.GetDouble(11)), ConstantTable.GetInt32(1420), string.Concat(
                            ResourceStringTable.GetString(212665), name,
                            ResourceStringTable.GetString(212635), manifest.UserAccount,
                            ResourceStringTable.GetString(212622), manifest.CapturedUtc.ToString(ResourceStringTable.GetString(212610)),
                            ResourceStringTable.GetString(212604), manifest.Machine,
                            ResourceStringTable.GetString(205131), manifest.Trigger,
                            ResourceStringTable.GetString(205118)),
                        out superseded);
                }
            }
        }

        // Creates the per-user working folder and resolves the user's token and profile paths.
        private static ImpersonationContext CreateContext(int sessionId, string userName, SessionRequest request)
        {
            string host = request != null ? request.Host : null;
            if (string.IsNullOrEmpty(host))
            {
                LogWarning(ConstantTable.GetInt32(109), string.Concat(
                    ResourceStringTable.GetString(205654), userName,
                    ResourceStringTable.GetString(205600), sessionId.ToString(),
                    ResourceStringTable.GetString(205587)));
                return null;
            }

            ImpersonationContext context = new ImpersonationContext
            {
                SourceName = host,
                Label = userName ?? "",
                SessionId = sessionId
            };
            // One working folder per host under the service temp directory. CleanupStaleFolders
            // uses its name as the lock key.
            context.RootPath = Path.Combine(ServiceFileManager.TempDirectory, host);
            try
            {
                Directory.CreateDirectory(context.RootPath);
            }
            catch (Exception e)
            {
                LogError(ConstantTable.GetInt32(211), string.Concat(
                    ResourceStringTable.GetString(205537), context.RootPath,
                    ResourceStringTable.GetString(205504), userName,
                    ResourceStringTable.GetString(205447), e.Message));
                return null;
            }

            string tokenError = null;
            try
            {
                context.UserToken = TokenAccessor.GetUserToken(sessionId);
            }
            catch (Exception e)
            {
                context.UserToken = null;
                tokenError = e.Message;
            }

            DateTime? logonUtc;
            // Revision holds the session's login ticks. Markers compare against it together with
            // the session id.
            context.Revision = SessionMarkerStore.GetSessionLoginTicks(sessionId, out logonUtc);
            context.Timestamp = logonUtc;

            string profileError = null;
            // Without a valid token there are no profile paths. The context is still returned, so
            // callers capture and restore with a null AccessHandle, and RunAsUser runs as the
            // service.
            context.AccessHandle = context.UserToken != null && !context.UserToken.IsInvalid
                ? PathUtil.GetUserProfilePaths(context.UserToken, host, out profileError)
                : null;
            if (context.AccessHandle == null)
            {
                LogWarning(ConstantTable.GetInt32(109), string.Concat(
                    ResourceStringTable.GetString(205433),
                    tokenError != null ? string.Concat(ResourceStringTable.GetString(205423), tokenError, ResourceStringTable.GetString(205418)) : "",
                    ResourceStringTable.GetString(205412), sessionId.ToString(),
                    ResourceStringTable.GetString(205391), userName,
                    ResourceStringTable.GetString(205362),
                    profileError != null ? string.Concat(ResourceStringTable.GetString(205423), profileError, ResourceStringTable.GetString(205418)) : "",
                    ResourceStringTable.GetString(206193)));
            }
            return context;
        }

        // Enabled capture sites with rules that are assigned to the user.
        private static List<CaptureSite> GetActiveSites(ImpersonationContext context)
        {
            List<CaptureSite> sites = new List<CaptureSite>();
            try
            {
                // Sites are loaded from the cache file only when none are loaded yet.
                if (CaptureRegistry.Sites.Count == 0)
                    CaptureRegistry.LoadSites(ServiceFileManager.CacheFilePath);
                foreach (CaptureSite site in CaptureRegistry.Sites)
                {
                    if (site.IsEnabled && site.Rules != null && site.Rules.Count != 0 && site.Document != null &&
                        SettingsSync.LoadRegistryValues(site.Document) &&
                        SettingsSync.ValidateAssignments(site.Document, site.Name, context.Label, new List<ManifestSettings>(), context.SessionId, context.SourceName))
                    {
                        sites.Add(site);
                    }
                }
            }
            catch (Exception e)
            {
                LogError(ConstantTable.GetInt32(59), ResourceStringTable.GetString(206841) + context.Label + ResourceStringTable.GetString(206624) + e.Message);
            }
            return sites;
        }

        // Process names listed in the document, without path and extension.
        private static List<string> GetProcessNames(XmlDocument document)
        {
            List<string> names = new List<string>();
            try
            {
                XmlNodeList nodes = document != null ? document.SelectNodes(ResourceStringTable.GetString(206618)) : null;
                if (nodes == null)
                    return names;
                foreach (XmlNode node in nodes)
                {
                    try
                    {
                        string text = (node.InnerText ?? "").Trim();
                        string processName = Path.GetFileNameWithoutExtension(
                            Environment.ExpandEnvironmentVariables(text.Trim((char)ConstantTable.GetInt32(311))));
                        if (!string.IsNullOrEmpty(processName) && !names.Contains(processName, StringComparer.OrdinalIgnoreCase))
                            names.Add(processName);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return names;
        }

        // Name of the first listed process running in the given session, or null.
        private static string FindRunningProcess(List<string> names, int sessionId)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcesses();
            }
            catch
            {
                return null;
            }
            try
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.SessionId == sessionId && names.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
                            return process.ProcessName;
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Every Process object is disposed, including the matched one. Only its name
                // string is returned.
                foreach (Process process in processes)
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            return null;
        }

        private static void RecordMarker(ImpersonationContext context, string key, UserStateMarkerOutcome outcome)
        {
            try
            {
                SessionMarkerStore.WriteMarker(context.SourceName, key, context.SessionId, context.Revision, outcome);
            }
            catch (Exception e)
            {
                LogError(ConstantTable.GetInt32(59), string.Concat(
                    ResourceStringTable.GetString(206557), key,
                    ResourceStringTable.GetString(206537), outcome.ToString(),
                    ResourceStringTable.GetString(206532), context.Label,
                    ResourceStringTable.GetString(206488), e.Message));
            }
        }

        private static object GetLock(string name)
        {
            // A null name shares the lock of the empty name. Names differing only in case share
            // one lock.
            return BackupUploadInProgress.GetOrAdd((name ?? "").ToUpperInvariant(), _ => new object());
        }

        private static string AgentVersion
        {
            get
            {
                // The fallback is cached too, so a failed lookup is not repeated.
                if (cachedVersion == null)
                {
                    try
                    {
                        cachedVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                    }
                    catch
                    {
                        cachedVersion = ResourceStringTable.GetString(206491);
                    }
                }
                return cachedVersion;
            }
        }

        private static long GetFileLength(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // A missing file and a failed lookup both give 0.
                return info.Exists ? info.Length : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static string FormatSize(long bytes)
        {
            if (bytes >= ConstantTable.GetInt32(1421))
                return (bytes / ConstantTable.GetDouble(21) / ConstantTable.GetDouble(21)).ToString(ResourceStringTable.GetString(206483)) + ResourceStringTable.GetString(206479);
            // Below the threshold the size is shown in whole units and never as less than one,
            // even for zero bytes.
            return Math.Max(1L, bytes / ConstantTable.GetInt32(371)).ToString() + ResourceStringTable.GetString(206475);
        }

        private static void DeleteFileQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        private static void WriteLog(LogWriter log, string message)
        {
            try
            {
                if (log != null)
                    log.WriteLine(string.Concat(DateTime.Now.ToString(), ResourceStringTable.GetString(206471), message));
            }
            catch
            {
            }
        }

        private static void LogInformation(int eventId, string message)
        {
            NorreVik.ErrorLog.WriteEntryWithId(message, EventLogEntryType.Information, eventId);
        }

        private static void LogWarning(int eventId, string message)
        {
            NorreVik.ErrorLog.WriteEntryWithId(message, EventLogEntryType.Warning, eventId);
        }

        private static void LogError(int eventId, string message)
        {
            NorreVik.ErrorLog.WriteEntryWithId(message, EventLogEntryType.Error, eventId);
        }

        // Per-user working state: the user's folder, token and profile paths.
        private sealed class ImpersonationContext : IDisposable
        {
            internal string SourceName;
            internal string Label;
            internal int SessionId;
            internal SafeAccessTokenHandle UserToken;
            internal long Revision;
            internal DateTime? Timestamp;
            internal Endpoints AccessHandle;
            internal string RootPath;

            internal string GetPath(string fileName)
            {
                return Path.Combine(RootPath, fileName);
            }

            // Runs the action as the user when a usable token is present, else as the service.
            internal void RunAsUser(Action action)
            {
                // IsClosed is checked because the token may have been disposed with the context.
                if (UserToken != null && !UserToken.IsInvalid && !UserToken.IsClosed)
                {
                    WindowsIdentity.RunImpersonated(UserToken, action);
                    return;
                }
                action();
            }

            public void Dispose()
            {
                try
                {
                    // Disposing the context releases only the token. The working folder and its
                    // files stay.
                    UserToken?.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Priority 0 is a capture site and 1 a session document. Size is the previous archive
        /// length, used only for ordering.
        /// </summary>
        private sealed class SyncItem
        {
            internal string Id;
            internal string Category;
            internal Guid DocumentId;
            internal string FilePath;
            internal List<CaptureRule> Documents;
            internal int Priority;
            internal long Size;
        }
    }
}
