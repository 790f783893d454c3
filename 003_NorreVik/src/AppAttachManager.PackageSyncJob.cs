/*
 * Nested helpers of AppAttachManager that reconcile session package records against installed
 * items and resolve the current user's group memberships. PackageSyncJob walks active and pending
 * records in DelegateCache order. It either hands each record to ExecuteWithCache or, when a
 * hidden record still matches an installed item, logs an uninstall. Obsolete records go to
 * ProcessPackages in a separate cleanup call. Most remaining classes hold one target value and
 * expose a predicate for LINQ calls such as Any, comparing paths, package names or versions.
 * GroupLookupRequest fills a shared GroupLookupState from Active Directory and saves it through
 * CacheFile, which UserGroupLoader and ImpersonatedLookup load from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Holds the lists for one sync pass. The lists and Filters are read without null checks,
        /// so each one a call reaches must be set first.
        /// </summary>
        private sealed class PackageSyncJob
        {
            /// <summary>
            /// Processed first, and only their ExecuteWithCache results decide the value
            /// ProcessActiveItems returns.
            /// </summary>
            public List<SessionRecord> ActiveRecords;

            /// <summary>
            /// Checked against hidden records by AppvItemVersionId. A match suppresses the
            /// ExecuteWithCache call and logs an uninstall entry instead.
            /// </summary>
            public List<Item> InstalledItems;

            /// <summary>
            /// Processed after ActiveRecords in the same call and ordered by GetLevel. Their
            /// ExecuteWithCache results are discarded.
            /// </summary>
            public List<SessionRecord> PendingRecords;

            /// <summary>
            /// Read only by ProcessObsoleteItems, which orders them by GetTier and passes them as
            /// one list to ProcessPackages.
            /// </summary>
            public List<SessionRecord> ObsoleteRecords;

            /// <summary>
            /// Supplies Context. Its DeferredState gives the target name, attempt count and pass
            /// flags, and its PolicyContext gives the host.
            /// </summary>
            public ItemLookup Filters;

            /// <summary>
            /// Returns true only when an active record's ExecuteWithCache call reports a change.
            /// Both lists share one gate: debug mode must be on, and either an update is pending or
            /// this is not the first pass.
            /// </summary>
            internal bool ProcessActiveItems()
            {
                bool changed = false;
                // The count is part of this condition, so an empty ActiveRecords list with debug
                // on, no pending update and a first pass still falls to the 1220 log below.
                if (ActiveRecords.Count > 0 && Settings2.IsDebugMode && (Settings2.IsUpdatePending || !Filters.Context.DeferredState.IsFirstPass))
                {
                    // OrderBy copies into a new list sorted by GetRank. It is stable, so records
                    // with equal ranks keep their stored order.
                    var ordered = ActiveRecords.OrderBy(DelegateCache.Instance.GetRank).ToList();
                    // IsDebugMode is already true here, so IsArchived alone decides whether the
                    // user registry is reset, once, before any record runs.
                    if (Settings2.IsDebugMode && Settings2.IsArchived)
                    {
                        ResetUserRegistry(Filters.Context.PolicyContext);
                    }
                    foreach (var record in ordered)
                    {
                        var match = new ActiveItemMatch();
                        match.Record = record;
                        // Visible records run against the deferred target, the policy host and the
                        // current attempt count and flags.
                        if (!match.Record.IsHidden)
                        {
                            if (AppAttachManager.ExecuteWithCache(match.Record, Filters.Context.DeferredState.TargetName, Filters.Context.PolicyContext.Host, Filters.Context.DeferredState.Attempts, Settings2.IsHeartbeatOn, Filters.Context.DeferredState.IsDeferred))
                            {
                                changed = true;
                            }
                        }
                        else
                        {
                            // A hidden record whose Path is still an installed item's
                            // AppvItemVersionId only gets uninstall entry 1219 and is not
                            // executed.
                            if (InstalledItems.Any(match.MatchesItem))
                            {
                                NorreVik.SessionLog.WriteEntryWithId("Uninstalling Package " + match.Record.Source + " from " + Filters.Context.DeferredState.TargetName, EventLogEntryType.Information, 1219);
                            }
                            else
                            {
                                // The record's Owner is overwritten with "Available" before it is
                                // executed.
                                match.Record.Owner = "Available";
                                // Called with no target, no host, zero attempts and both flags
                                // off, unlike the call for visible records.
                                if (AppAttachManager.ExecuteWithCache(match.Record, null, null, 0, false, false))
                                {
                                    changed = true;
                                }
                            }
                        }
                    }
                }
                else if (Settings2.IsDebugMode && !Settings2.IsUpdatePending && Filters.Context.DeferredState.IsFirstPass)
                {
                    // The pending-record branch can write the same entry 1220, so a single call
                    // may log it twice to SessionLog.
                    NorreVik.SessionLog.WriteEntryWithId("Cannot mount share. The connection between the client and the server was forcibly closed or the domain is not reachable", EventLogEntryType.Information, 1220);
                }
                // Pending records use the same gate as active records.
                if (PendingRecords.Count > 0 && Settings2.IsDebugMode && (Settings2.IsUpdatePending || !Filters.Context.DeferredState.IsFirstPass))
                {
                    // Sorted by GetLevel rather than GetRank, and ToList fixes that order before
                    // the loop starts.
                    foreach (var record in PendingRecords.OrderBy(DelegateCache.Instance.GetLevel).ToList())
                    {
                        var match = new PendingItemMatch();
                        match.Record = record;
                        if (!match.Record.IsHidden)
                        {
                            // The return value is ignored, so pending records never set the
                            // changed flag.
                            AppAttachManager.ExecuteWithCache(match.Record, Filters.Context.DeferredState.TargetName, Filters.Context.PolicyContext.Host, Filters.Context.DeferredState.Attempts, Settings2.IsHeartbeatOn, Filters.Context.DeferredState.IsDeferred);
                        }
                        else
                        {
                            // Hidden pending records follow the same rule as active ones but log
                            // entry 1221 instead of 1219.
                            if (InstalledItems.Any(match.MatchesItem))
                            {
                                NorreVik.SessionLog.WriteEntryWithId("Uninstalling Package " + match.Record.Source + " from " + Filters.Context.DeferredState.TargetName, EventLogEntryType.Information, 1221);
                            }
                            else
                            {
                                match.Record.Owner = "Available";
                                AppAttachManager.ExecuteWithCache(match.Record, null, null, 0, false, false);
                            }
                        }
                    }
                }
                else if (Settings2.IsDebugMode && !Settings2.IsUpdatePending && Filters.Context.DeferredState.IsFirstPass)
                {
                    NorreVik.SessionLog.WriteEntryWithId("Cannot mount share. The connection between the client and the server was forcibly closed or the domain is not reachable", EventLogEntryType.Information, 1220);
                }
                return changed;
            }

            /// <summary>
            /// Sends obsolete records to ProcessPackages only in verbose mode, and only when
            /// IsStopping is set or this is not the first pass. An empty list makes no call.
            /// </summary>
            internal void ProcessObsoleteItems()
            {
                // With IsStopping set, the first-pass flag passed on below can be true.
                if (Settings2.IsStopping || !Filters.Context.DeferredState.IsFirstPass)
                {
                    if (Settings2.IsVerbose)
                    {
                        if (ObsoleteRecords.Count > 0)
                        {
                            AppAttachManager.ProcessPackages(ObsoleteRecords.OrderBy(DelegateCache.Instance.GetTier).ToList(), Filters.Context.DeferredState.TargetName, Filters.Context.DeferredState.Attempts, Filters.Context.DeferredState.IsFirstPass, Filters.Context.DeferredState.IsDeferred);
                        }
                    }
                }
                else if (Settings2.IsVerbose)
                {
                    // Written to ClientLog, not SessionLog. This happens only on a first pass
                    // without IsStopping.
                    NorreVik.ClientLog.WriteEntryWithId("Cannot mount share. The connection between the client and the server was forcibly closed or the domain is not reachable", EventLogEntryType.Information, 1220);
                }
            }

            /// <summary>
            /// Entry point for active and pending records. It returns the change flag from
            /// ProcessActiveItems.
            /// </summary>
            internal bool Execute()
            {
                return ProcessActiveItems();
            }

            /// <summary>
            /// Separate entry point for obsolete records, so the caller decides when cleanup runs
            /// relative to Execute.
            /// </summary>
            internal void ExecuteCleanup()
            {
                ProcessObsoleteItems();
            }
        }

        private sealed class ActiveItemMatch
        {
            public SessionRecord Record;

            /// <summary>
            /// Predicate for Any over InstalledItems. It is true when the item's AppvItemVersionId
            /// equals this record's Path, ignoring case.
            /// </summary>
            internal bool MatchesItem(Item item)
            {
                return string.Equals(item.AppvItemVersionId, Record.Path, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PendingItemMatch
        {
            public SessionRecord Record;

            /// <summary>
            /// Same comparison as ActiveItemMatch, bound to a pending record.
            /// </summary>
            internal bool MatchesItem(Item item)
            {
                return string.Equals(item.AppvItemVersionId, Record.Path, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ItemIdFilter
        {
            public Item TargetItem;

            /// <summary>
            /// Accepts only records whose Title is exactly "AppV", since == is case-sensitive. It
            /// then compares Path with the item's AppvItemVersionId, ignoring case.
            /// </summary>
            internal bool MatchesRecord(SessionRecord record)
            {
                if (record.Title == "AppV")
                {
                    return string.Equals(record.Path, TargetItem.AppvItemVersionId, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class ItemPrerequisiteLookup
        {
            public Item TargetItem;

            /// <summary>
            /// Only MSIX records with Label "0000" qualify. Their Notes is compared with the item's
            /// full package name ignoring case, so "Pkg_1.0" equals "pkg_1.0".
            /// </summary>
            internal bool MatchesPackageName(SessionRecord record)
            {
                if (record.Title == "MSIX")
                {
                    if (record.Label == "0000")
                    {
                        return string.Equals(record.Notes, TargetItem.MsixItemFullPackageName, StringComparison.OrdinalIgnoreCase);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Bundles the record list used by three predicate checks with the work-queue context that
        /// PackageSyncJob reads through Filters.
        /// </summary>
        private sealed class ItemLookup
        {
            public List<SessionRecord> Records;

            public PackageWorkQueue Context;

            /// <summary>
            /// Each check builds a fresh matcher holding the item and returns true at the first
            /// matching record. An empty Records list gives false.
            /// </summary>
            internal bool HasMatchingVersion(Item item)
            {
                var match = new ItemVersionMatch();
                match.TargetItem = item;
                return Records.Any(match.MatchesVersionId);
            }

            /// <summary>
            /// Like HasMatchingVersion, but a record must have a non-empty Location rather than
            /// IsRequired.
            /// </summary>
            internal bool HasMatchingItemCode(Item item)
            {
                var match = new ItemCodeMatch();
                match.TargetItem = item;
                return Records.Any(match.MatchesCode);
            }

            /// <summary>
            /// Delegates to PackageNameMatchFilter.Matches, with the item stored as Package.
            /// </summary>
            internal bool HasMatchingEntry(Item item)
            {
                var match = new PackageNameMatchFilter();
                match.Package = item;
                return Records.Any(match.Matches);
            }
        }

        private sealed class MsixItemFilter
        {
            public Item TargetItem;

            /// <summary>
            /// Narrows to MSIX records with Label "0000", Status "Install" and not locked, all
            /// compared exactly. It then leaves the decision to AppControlDeployer.AppSettings,
            /// given the item's full package name and the record's Notes.
            /// </summary>
            internal bool MatchesFullName(SessionRecord record)
            {
                if (record.Title == "MSIX")
                {
                    if (record.Label == "0000")
                    {
                        if (record.Status == "Install")
                        {
                            if (!record.IsLocked)
                            {
                                return global::NorreVik.AppControlDeployer.AppSettings(TargetItem.MsixItemFullPackageName, record.Notes);
                            }
                        }
                    }
                }
                return false;
            }
        }

        private sealed class ItemNameFilter
        {
            public List<string> Names;

            /// <summary>
            /// True for MSIX framework packages whose MsixItemName is in Names, ignoring case.
            /// Typeis and MsixItemType must match exactly.
            /// </summary>
            internal bool MatchesTypeName(Item item)
            {
                if (item.Typeis == "MSIX")
                {
                    if (item.MsixItemType == "FrameworkPackage")
                    {
                        return Names.Contains(item.MsixItemName, StringComparer.OrdinalIgnoreCase);
                    }
                }
                return false;
            }
        }

        private sealed class VersionFilter
        {
            public Version TargetVersion;

            public List<SessionRecord> Records;

            internal bool IsVersionDifferent(SessionRecord record)
            {
                // Version.Parse throws on a null or malformed Target, which ends the LINQ query
                // that calls this. Equality compares all four components and counts unset ones as
                // -1, so "1.2" differs from "1.2.0".
                return Version.Parse(record.Target) != TargetVersion;
            }

            /// <summary>
            /// True when Records holds an MSIX record with the same Path, ignoring case.
            /// </summary>
            internal bool ContainsVersion(SessionRecord record)
            {
                var match = new SameVersionMatch();
                match.TargetRecord = record;
                return Records.Any(match.MatchesVersion);
            }
        }

        private sealed class SameVersionMatch
        {
            public SessionRecord TargetRecord;

            internal bool MatchesVersion(SessionRecord record)
            {
                if (record.Title == "MSIX")
                {
                    return string.Equals(record.Path, TargetRecord.Path, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class NewerVersionFilter
        {
            public Version TargetVersion;

            public List<SessionRecord> Records;

            internal bool IsNewerThanTarget(SessionRecord record)
            {
                // Uses the same inequality test and parsing rules as
                // VersionFilter.IsVersionDifferent.
                return Version.Parse(record.Target) != TargetVersion;
            }

            /// <summary>
            /// True when Records holds an MSIX record with the same Source and Target.
            /// </summary>
            internal bool ContainsNameVersion(SessionRecord record)
            {
                var match = new SameNameVersionMatch();
                match.TargetRecord = record;
                return Records.Any(match.MatchesNameVersion);
            }
        }

        private sealed class SameNameVersionMatch
        {
            public SessionRecord TargetRecord;

            internal bool MatchesNameVersion(SessionRecord record)
            {
                if (record.Title == "MSIX")
                {
                    // Source and Target are joined before comparing, so Source "Pkg" with Target
                    // "2.0" is tested as "Pkg2.0", ignoring case.
                    return string.Equals(record.Source + record.Target, TargetRecord.Source + TargetRecord.Target, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class ItemVersionMatch
        {
            public Item TargetItem;

            /// <summary>
            /// Requires an AppV record marked IsRequired before comparing its Path with the item's
            /// AppvItemVersionId.
            /// </summary>
            internal bool MatchesVersionId(SessionRecord record)
            {
                if (record.Title == "AppV")
                {
                    if (record.IsRequired)
                    {
                        return string.Equals(record.Path, TargetItem.AppvItemVersionId, StringComparison.OrdinalIgnoreCase);
                    }
                }
                return false;
            }
        }

        private sealed class ItemCodeMatch
        {
            public Item TargetItem;

            /// <summary>
            /// An AppV record counts only when Location is neither null nor empty. Its Path is then
            /// compared with the version id, ignoring case.
            /// </summary>
            internal bool MatchesCode(SessionRecord record)
            {
                if (record.Title == "AppV")
                {
                    if (record.Location != null)
                    {
                        if (record.Location != "")
                        {
                            if (record.Location != "")
                            {
                                return string.Equals(record.Path, TargetItem.AppvItemVersionId, StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
                return false;
            }
        }

        private sealed class ItemFilter
        {
            public SessionRecord TargetRecord;

            /// <summary>
            /// Typeis must equal "APPV" exactly. The version id is then compared with the record's
            /// Path, ignoring case.
            /// </summary>
            internal bool MatchesTypeVersion(Item item)
            {
                if (item.Typeis == "APPV")
                {
                    return string.Equals(item.AppvItemVersionId, TargetRecord.Path, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private sealed class SessionFilter
        {
            public int SessionId;

            /// <summary>
            /// Matches processes running in SessionId. IsSameSessionCopy applies the identical
            /// test.
            /// </summary>
            internal bool IsSameSession(Process process)
            {
                return process.SessionId == SessionId;
            }

            internal bool IsSameSessionCopy(Process process)
            {
                return process.SessionId == SessionId;
            }
        }

        private sealed class UserGroupLoader
        {
            public List<ManifestSettings> Accounts;

            /// <summary>
            /// Passed both to TryLoadCache and to ConvertToGroupRecords.
            /// </summary>
            public bool IsLocal;

            /// <summary>
            /// Replaces Accounts with the cached group records when the cache loads. If loading
            /// fails or throws, the exception is swallowed and Accounts keeps its previous value,
            /// which may be null.
            /// </summary>
            internal void LoadAccounts()
            {
                try
                {
                    if (CacheFile.TryLoadCache(CacheFile.GetCacheDirectory(), IsLocal, out var cache, out var message))
                    {
                        Accounts = GroupCacheConverter.ConvertToGroupRecords(cache, IsLocal);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Shared state for the lookup classes. Accounts collects groups, Name labels log entries,
        /// and a true Succeeded stops GroupLookupRequest from rewriting the cache.
        /// </summary>
        private sealed class GroupLookupState
        {
            public List<ManifestSettings> Accounts;

            public string Name;

            public bool Succeeded;
        }

        /// <summary>
        /// Domain names the directory context for the fallback query. FoundAccounts is set only
        /// when this run filled an Accounts list that started empty.
        /// </summary>
        private sealed class GroupLookupRequest
        {
            public string Domain;

            public bool FoundAccounts;

            public GroupLookupState Result;

            /// <summary>
            /// Result and Result.Accounts must be non-null. Lookups run only when Accounts starts
            /// empty: first QueryAdGroups by the current user's SAM name, then, if that yields
            /// nothing, the user's groups in a directory context for Domain.
            /// </summary>
            internal void Run()
            {
                if (Result.Accounts.Count == 0)
                {
                    NorreVik.MainLog.WriteEntryWithId("Unable to find user to get group membership of " + Result.Name, EventLogEntryType.Information, 1222);
                    // Read outside both try blocks, so a failure here reaches the caller instead
                    // of being logged.
                    var user = UserPrincipal.Current;
                    try
                    {
                        var groups = AppAttachManager.QueryAdGroups(user.SamAccountName.ToString());
                        foreach (var group in groups)
                        {
                            var account = new ManifestSettings();
                            // The marker text is stored as Summary unchanged, without the domain
                            // prefix.
                            if (group.Identity != "Nessun membro trovato")
                            {
                                // Summary is the current domain name, a backslash, then the group
                                // identity: domain "corp" and group "Staff" give "corp\Staff".
                                account.Summary = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString() + "\\" + group.Identity;
                            }
                            else
                            {
                                account.Summary = "Nessun membro trovato";
                            }
                            account.Label = group.Label;
                            account.Identity = group.Identity;
                            Result.Accounts.Add(account);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Groups added before the exception stay in Accounts, so a partial result
                        // skips the directory fallback below.
                        NorreVik.MainLog.WriteEntryWithId("Unable to get local member of given group for user " + user.SamAccountName + ", Error: " + ex.Message, EventLogEntryType.Warning, 1223);
                    }
                    if (Result.Accounts.Count == 0)
                    {
                        NorreVik.MainLog.WriteEntryWithId("Unable to find user on local system for " + Result.Name + ", checking in AD", EventLogEntryType.Information, 1224);
                        try
                        {
                            // Opened with the "AD:" prefix and Domain. Any failure here or while
                            // enumerating groups is logged as 1225.
                            var context = DirectoryContextProvider.OpenContext("AD:", Domain, false);
                            foreach (GroupPrincipal group in user.GetGroups(context))
                            {
                                var account = new ManifestSettings();
                                account.Summary = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString() + "\\" + group.Name;
                                // Label holds the SID string, the value that AccountSidMatch and
                                // GroupSidMatch compare.
                                account.Label = group.Sid.Value;
                                account.Identity = group.Name;
                                Result.Accounts.Add(account);
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId("Error in getting group members for domain computer, Username is: " + user.SamAccountName + ", Error: " + ex.Message, EventLogEntryType.Warning, 1225);
                        }
                    }
                    if (Result.Accounts.Count > 0)
                    {
                        FoundAccounts = true;
                    }
                }
                // Also reached when Accounts was non-empty on entry. The cache is then written
                // from those accounts without any lookup, unless Succeeded is already true.
                if (Result.Accounts.Count > 0)
                {
                    if (!Result.Succeeded)
                    {
                        var directory = CacheFile.GetCacheDirectory();
                        var cache = new CacheFile
                        {
                            Groups = GroupCacheConverter.ConvertToCacheGroups(Result.Accounts),
                        };
                        // Target path is the cache directory combined with the name from
                        // GetJsonFileName(true).
                        var fileName = Path.Combine(directory, CacheFile.GetJsonFileName(true));
                        if (CacheFile.TryWriteJsonCache(fileName, cache, out var error))
                        {
                            // The "~" temp copy of the cache file is deleted only after the cache
                            // file (the one TryLoadCache reads) has been saved.
                            CacheFile.TryDeleteCacheFile(Path.Combine(directory, "~" + CacheFile.GetJsonFileName(true)));
                            // Success entry 1226 is written only when SuppressLogs is true.
                            if (NorreVik.SuppressLogs)
                            {
                                NorreVik.MainLog.WriteEntryWithId("Found " + cache.Groups.Count + " groups for user " + WindowsIdentity.GetCurrent().Name + " GroupXML saved at " + fileName, EventLogEntryType.Information, 1226);
                            }
                        }
                        else
                        {
                            // A failed write is logged as event 306, and the method still returns
                            // before the empty-result warning.
                            NorreVik.MainLog.WriteEntryWithId("Found groups for user " + WindowsIdentity.GetCurrent().Name + " Unable to save GroupXML at " + fileName + " Error is: " + error, EventLogEntryType.Warning, 306);
                        }
                        return;
                    }
                }
                // Reached with an empty list only when every lookup above found nothing.
                if (Result.Accounts.Count == 0)
                {
                    NorreVik.MainLog.WriteEntryWithId("Unable to find user to get group membership of " + WindowsIdentity.GetCurrent().Name + " from local system, retry in 10secs", EventLogEntryType.Warning, 1227);
                }
            }
        }

        private sealed class ImpersonatedLookup
        {
            /// <summary>
            /// Set only when the cache loads with at least one group. Otherwise it keeps its
            /// previous value.
            /// </summary>
            public string Report;

            public GroupLookupState Result;

            /// <summary>
            /// Merges cached groups into Result.Accounts and sets Report. Every failure, including
            /// exceptions, is logged rather than thrown.
            /// </summary>
            internal void Run()
            {
                try
                {
                    if (CacheFile.TryLoadCache(CacheFile.GetCacheDirectory(), true, out var cache, out var message))
                    {
                        var groups = GroupCacheConverter.ConvertToGroupRecords(cache, true);
                        if (groups.Count > 0)
                        {
                            AppAttachManager.MergeGroups(Result.Accounts, groups);
                            string kind = cache.IsAzure ? "Command" : "Operation";
                            string startedAt = " that started at ";
                            DateTime written = cache.WrittenUtc;
                            // Report is "Command" or "Operation", then " that started at ", the
                            // cache's WrittenUtc formatted yyyy-MM-dd HH:mm, then " is still
                            // active".
                            Report = kind + startedAt + written.ToString("yyyy-MM-dd HH:mm") + " is still active";
                            // Entry 1067 is written only for caches flagged IsAzure. Other
                            // successful loads log nothing.
                            if (cache.IsAzure)
                            {
                                NorreVik.MainLog.WriteEntryWithId("[" + Result.Name + "] Obtained User and Group List from AD", EventLogEntryType.Information, 1067);
                            }
                        }
                        else
                        {
                            NorreVik.MainLog.WriteEntryWithId("[" + Result.Name + "] Obtained User and Group list from AD but in empty mode!", EventLogEntryType.Warning, 1228);
                        }
                    }
                    else if (message == "System exists")
                    {
                        // A failed load is told apart by its message: the exact text "System
                        // exists" gives 1229, and any other message is logged as 1230.
                        NorreVik.MainLog.WriteEntryWithId("[" + Result.Name + "] User is not online in AD", EventLogEntryType.Warning, 1229);
                    }
                    else
                    {
                        NorreVik.MainLog.WriteEntryWithId("[" + Result.Name + "] Failed to read group XML from AD, Tried to get XML from " + message, EventLogEntryType.Warning, 1230);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions reuse entry 1230, with the exception message in place of the load
                    // message.
                    NorreVik.MainLog.WriteEntryWithId("[" + Result.Name + "] Failed to read group XML from AD, Tried to get XML from " + ex.Message, EventLogEntryType.Warning, 1230);
                }
            }
        }

        private sealed class AccountSidMatch
        {
            public ManifestSettings TargetAccount;

            /// <summary>
            /// Compares Label values with ==, so SID strings must match exactly, including case.
            /// </summary>
            internal bool MatchesSid(ManifestSettings account)
            {
                return account.Label == TargetAccount.Label;
            }
        }

        private sealed class GroupSidMatch
        {
            public ManifestSettings TargetAccount;

            internal bool MatchesSidCopy(ManifestSettings account)
            {
                // Same exact Label test as AccountSidMatch.
                return account.Label == TargetAccount.Label;
            }
        }

        private sealed partial class ExcludedNameFilter
        {
            /// <summary>
            /// Names are held in a set, so duplicates collapse and a membership check needs no list
            /// scan.
            /// </summary>
            public HashSet<string> ExcludedNames;
        }
    }
}
