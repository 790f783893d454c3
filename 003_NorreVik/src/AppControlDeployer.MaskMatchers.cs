/*
 * Scans one rule's AppMask HandlerData directory for FXR and FXA user XML entries and adds them,
 * under a lock, to the shared MaskItems list. Small predicate classes then compare mask items,
 * control items and packages by file name, write time, hash or package name. Each matcher keeps
 * its comparison target in public fields, which the caller sets before passing the instance method
 * as a delegate to List.Exists or Enumerable.Any. PairMatcher and ControlItemFilter create inner
 * matchers, so each outer test runs its own search. DeploymentState and DeploymentCleanup log a
 * deployment operation's status, then in finally blocks close the operation and release the
 * staging attempt.
 */
#pragma warning disable 1591

namespace NorreVik
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.IO;
    using global::System.Linq;
    using global::Windows.Foundation;
    using global::Windows.Management.Deployment;

    internal static partial class AppControlDeployer
    {
        private sealed partial class MaskScanner
        {
            /// <summary>
            /// Enumerates one rule's HandlerData tree and appends the FXR / FXA entries to MaskItems.
            /// </summary>
            internal void CollectMaskItems(RuleEntry rule)
            {
                // Event ids 634, 635 and 636 mark the start, failure and skipped-scan entries for
                // the same rule.
                NorreVik.UpdateLog.WriteEntryWithId("DiscoverAppMaskVersionInfo: Scanning " + rule.Label,
                     EventLogEntryType.Information, 634);

                // The scan runs only when this HandlerData directory exists under the rule's
                // label; otherwise the else branch logs id 636 and MaskItems is left unchanged.
                if (ServiceFileManager.DirectoryExists(rule.Label + "\\Fxr\\AppMask64\\4.0\\HandlerData"))
                {
                    // An exception thrown before the final AddRange is logged with id 635 and the
                    // whole local batch is discarded, so this rule adds nothing partial to
                    // MaskItems.
                    try
                    {
                        // Entries are collected in a local list first, so the shared MaskItems is
                        // locked once per rule rather than once per file.
                        var items = new List<AppMaskItem>();

                        // Each FXR result becomes its own item with only FXRPath and
                        // LastWriteTimeFXR set; FXR and FXA entries are never merged into one item
                        // here.
                        foreach (var h in ReadPackageNames(
                                     rule.Label + "\\Fxr\\AppMask64\\4.0\\HandlerData",
                                     "FXRUser.xml", ExcludedPaths, "4.0"))
                        {
                            // Null or empty names are skipped, so no item is created with an empty
                            // path.
                            if (string.IsNullOrEmpty(h)) continue;

                            var m = new AppMaskItem();
                            m.FXRPath = h;
                            m.LastWriteTimeFXR = ServiceFileManager.GetEntryWriteTime(h);
                            items.Add(m);
                        }

                        // Same pattern for FXA entries, which fill only the FXA fields; a
                        // directory yielding 2 FXR and 3 FXA names produces a batch of 5 items.
                        foreach (var h in ReadPackageNames(
                                     rule.Label + "\\Fxr\\AppMask64\\4.0\\HandlerData",
                                     "FXAUser.xml", ExcludedPaths, "HandlerData"))
                        {
                            if (string.IsNullOrEmpty(h)) continue;

                            var p = new AppMaskItem();
                            p.FXAPath = h;
                            p.LastWriteTimeFXA = ServiceFileManager.GetEntryWriteTime(h);
                            items.Add(p);
                        }

                        // An empty batch skips taking the lock altogether.
                        if (items.Count > 0)
                        {
                            // Locking on MaskItems itself serializes this AddRange with any other
                            // code that locks the same list.
                            lock (MaskItems)
                            {
                                MaskItems.AddRange(items);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        NorreVik.UpdateLog.WriteEntryWithId("DiscoverAppMaskVersionInfo: Within " + rule.Label + " -> " + ex.Message,
                             EventLogEntryType.Error, 635);
                    }
                }
                else
                {
                    NorreVik.UpdateLog.WriteEntryWithId("DiscoverAppMaskVersionInfo: Directory size exceeds limit. Skipping scan for " + rule.Label,
                         EventLogEntryType.Information, 636);
                }
            }

            /// <summary>
            /// True when ExistingItems holds an item whose FXR file name equals this one's,
            /// ignoring case and directory, and whose FXR write time is identical; an item without
            /// FXRPath never matches.
            /// </summary>
            internal bool ExistsByFxrPath(AppMaskItem item)
            {
                var matcher = new FxrMatcher();
                matcher.Target = item;
                if (!string.IsNullOrEmpty(matcher.Target.FXRPath))
                    return ExistingItems.Exists(matcher.MatchesFxrByNameAndTime);
                return false;
            }

            /// <summary>
            /// Same test as ExistsByFxrPath but on FXAPath and LastWriteTimeFXA.
            /// </summary>
            internal bool ExistsByFxaPath(AppMaskItem item)
            {
                var matcher = new FxaMatcher();
                matcher.Target = item;
                if (!string.IsNullOrEmpty(matcher.Target.FXAPath))
                    return ExistingItems.Exists(matcher.MatchesFxaByNameAndTime);
                return false;
            }
        }

        private sealed class FxrMatcher
        {
            public AppMaskItem Target;

            internal bool MatchesFxrByNameAndTime(AppMaskItem item)
            {
                // Only file names are compared, so C:\a\X.xml and D:\b\x.xml match by name; the
                // write time then decides, and a name match with a different time returns false.
                if (!string.IsNullOrEmpty(item.FXRPath) &&
                    Path.GetFileName(item.FXRPath).Equals(Path.GetFileName(Target.FXRPath), StringComparison.OrdinalIgnoreCase))
                    return item.LastWriteTimeFXR == Target.LastWriteTimeFXR;

                return false;
            }
        }

        private sealed class FxaMatcher
        {
            public AppMaskItem Target;

            internal bool MatchesFxaByNameAndTime(AppMaskItem item)
            {
                if (!string.IsNullOrEmpty(item.FXAPath) &&
                    Path.GetFileName(item.FXAPath).Equals(Path.GetFileName(Target.FXAPath), StringComparison.OrdinalIgnoreCase))
                    return item.LastWriteTimeFXA == Target.LastWriteTimeFXA;

                return false;
            }
        }

        private sealed class PairMatcher
        {
            public List<AppMaskItem> Candidates;

            /// <summary>
            /// True only when the item has both paths and Candidates holds some item matching its
            /// FXR name and time and some item, possibly a different one, matching its FXA name and
            /// time.
            /// </summary>
            internal bool MatchesBothPaths(AppMaskItem item)
            {
                var matcher = new MaskItemMatcher();
                matcher.Target = item;

                if (!string.IsNullOrEmpty(matcher.Target.FXRPath) &&
                    !string.IsNullOrEmpty(matcher.Target.FXAPath))
                {
                    matcher.ExpectedFxrFileName = Path.GetFileName(matcher.Target.FXRPath);
                    matcher.ExpectedFxaFileName = Path.GetFileName(matcher.Target.FXAPath);

                    // Each Any call scans Candidates on its own, so n candidates cost up to 2n
                    // comparisons per item.
                    bool fxrOk = Candidates.Any(matcher.MatchesFxrFile);
                    bool fxaOk = Candidates.Any(matcher.MatchesFxaFile);

                    return fxrOk && fxaOk;
                }
                return false;
            }
        }

        private sealed class FxrBaseNameMatcher
        {
            public string ExpectedName;

            /// <summary>
            /// Compares without the extension: with ExpectedName set to abc, a path ending in
            /// ABC.xml matches.
            /// </summary>
            internal bool MatchesFxrBaseName(AppMaskItem item)
            {
                if (!string.IsNullOrEmpty(item.FXRPath))
                    return Path.GetFileNameWithoutExtension(item.FXRPath).Equals(ExpectedName, StringComparison.OrdinalIgnoreCase);
                return false;
            }
        }

        private sealed class MaskItemMatcher
        {
            public string ExpectedFxrFileName;
            public AppMaskItem Target;
            public string ExpectedFxaFileName;

            /// <summary>
            /// The expected file name is computed once by PairMatcher, so Path.GetFileName on the
            /// target does not rerun for every candidate.
            /// </summary>
            internal bool MatchesFxrFile(AppMaskItem item)
            {
                if (!string.IsNullOrEmpty(item.FXRPath) &&
                    Path.GetFileName(item.FXRPath).Equals(ExpectedFxrFileName, StringComparison.OrdinalIgnoreCase))
                    return item.LastWriteTimeFXR == Target.LastWriteTimeFXR;

                return false;
            }

            internal bool MatchesFxaFile(AppMaskItem item)
            {
                if (!string.IsNullOrEmpty(item.FXAPath) &&
                    Path.GetFileName(item.FXAPath).Equals(ExpectedFxaFileName, StringComparison.OrdinalIgnoreCase))
                    return item.LastWriteTimeFXA == Target.LastWriteTimeFXA;

                return false;
            }
        }

        private sealed class ControlItemFilter
        {
            public List<AppControlItem> ControlItems;
            public List<AppControlItem> ExistingControlItems;

            /// <summary>
            /// True when the cached file's name differs from the ResourceStringTable entry 27477
            /// and no ControlItems entry has an online file of the same name; an item whose cached
            /// name equals that entry always returns false.
            /// </summary>
            internal bool HasCachedFile(AppControlItem item)
            {
                var matcher = new OnlineNameMatcher();
                matcher.CachedItem = item;

                if (!Path.GetFileName(matcher.CachedItem.CachedPath).Equals(ResourceStringTable.GetString(27477), StringComparison.OrdinalIgnoreCase))
                    return !ControlItems.Any(matcher.MatchesOnlineFileName);

                return false;
            }

            /// <summary>
            /// True when ExistingControlItems holds an entry that ControlItemMatcher judges to be
            /// the same file as this item's online path.
            /// </summary>
            internal bool ExistsInCache(AppControlItem item)
            {
                var matcher = new ControlItemMatcher();
                matcher.Target = item;
                return ExistingControlItems.Exists(matcher.MatchesSameFile);
            }
        }

        private sealed class OnlineNameMatcher
        {
            public AppControlItem CachedItem;

            internal bool MatchesOnlineFileName(AppControlItem item)
            {
                // Compares an online file name against the cached item's file name, ignoring case.
                return Path.GetFileName(item.OnlinePath).Equals(Path.GetFileName(CachedItem.CachedPath), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ControlItemMatcher
        {
            public AppControlItem Target;

            internal bool MatchesSameFile(AppControlItem item)
            {
                // This name comparison uses ==, so it is case-sensitive, unlike the other
                // matchers; names that differ only in case do not match.
                if (Path.GetFileName(item.CachedPath) == Path.GetFileName(Target.OnlinePath))
                {
                    // When both sides have a Sha256 the hash alone decides, so equal hashes match
                    // even with different write times; the write time is used only if either hash
                    // is missing.
                    if (!string.IsNullOrEmpty(Target.Sha256) && !string.IsNullOrEmpty(item.Sha256))
                        return string.Equals(Target.Sha256, item.Sha256, StringComparison.OrdinalIgnoreCase);

                    return item.LastWriteTime == Target.LastWriteTime;
                }
                return false;
            }
        }

        private sealed class DeploymentContext
        {
            public string Path;

            internal void Execute()
            {
                // Execute takes no parameters, so Path must be set before it runs.
                AppControlDeployer.RunWithImpersonation(this.Path);
            }
        }

        private sealed class DeploymentState
        {
            public string PackageFullName;
            public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Operation;
            public bool IsCancelled;
            public string StagingPath;
            public string PackagePath;
            public List<string> FilesToDelete;

            internal void RunDeployment()
            {
                try
                {
                    NorreVik.ClientLog.WriteEntryWithId("!$abd -> " + this.PackageFullName + " Status: " + this.Operation.Status.ToString(),
                         EventLogEntryType.Information, 637);

                    // If the operation was cancelled but still reached Completed, the package
                    // directory is hidden and its reported state cleared; the registry stage entry
                    // is cleared either way.
                    if (this.IsCancelled)
                    {
                        if (this.Operation.Status == AsyncStatus.Completed)
                        {
                            AppControlDeployer.HideDirectory(this.PackageFullName);
                            StagingStateManager.ClearReported(this.PackageFullName);
                        }
                        StagingStateManager.ClearStageInRegistry(this.PackageFullName);
                    }
                }
                finally
                {
                    // These steps run even when logging or the registry calls throw: staging files
                    // are removed, then each extra file is deleted with its own catch, so one
                    // failed delete does not stop the rest.
                    ServiceFileManager.DeleteIfDifferent(this.StagingPath, this.PackagePath);
                    if (this.FilesToDelete != null)
                    {
                        foreach (var h in this.FilesToDelete)
                        {
                            try { File.Delete(h); }
                            catch { }
                        }
                    }
                    // A Close failure is swallowed, so it cannot prevent ReleaseAttempt for
                    // PackageFullName.
                    try { this.Operation.Close(); }
                    catch { }
                    StagingStateManager.ReleaseAttempt(this.PackageFullName);
                }
            }
        }

        private sealed class VolumeGuidMatcher2
        {
            public Item Target;

            internal bool MatchesVolumeGuid(KeyValueEntry entry)
            {
                // Matches when the entry's value equals the target's AppAttachVolumeGuid, ignoring
                // case.
                return string.Equals(entry.Value, this.Target.AppAttachVolumeGuid, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class VolumeIdMatcher
        {
            public string ExpectedVolumeId;

            internal bool MatchesVolumeId(KeyValueEntry entry)
            {
                // Both sides are lowercased with the current culture before the comparison.
                return entry.Value.ToLower() == this.ExpectedVolumeId.ToLower();
            }
        }

        private sealed class PackageListMatcher
        {
            public List<Item> Items;

            /// <summary>
            /// Builds a fresh PackageNameMatcher2 for each call and returns true when Items holds
            /// any item with the same full package name, ignoring case.
            /// </summary>
            internal bool ContainsPackage(Item item)
            {
                var matcher = new PackageNameMatcher2();
                matcher.Target = item;
                return this.Items.Any(matcher.MatchesPackageName);
            }
        }

        private sealed class PackageNameMatcher2
        {
            public Item Target;

            internal bool MatchesPackageName(Item item)
            {
                return string.Equals(item.MsixItemFullPackageName, this.Target.MsixItemFullPackageName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DeploymentCleanup
        {
            public string PackageName;
            public string InstallPath;
            public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Operation;

            /// <summary>
            /// Unlike DeploymentState, the attempt released here is keyed by InstallPath, not by
            /// the package name.
            /// </summary>
            internal void Cleanup()
            {
                try
                {
                    NorreVik.ClientLog.WriteEntryWithId(
                        ResourceStringTable.GetString(27965) + this.PackageName
                        + ResourceStringTable.GetString(27864) + this.InstallPath
                        + ResourceStringTable.GetString(27827) + this.Operation.Status.ToString(),
                        EventLogEntryType.Information, 637);

                    try { this.Operation.Close(); }
                    catch { }
                }
                finally
                {
                    StagingStateManager.ReleaseAttempt(this.InstallPath);
                }
            }
        }

        private sealed class PathCheck
        {
            public string FilePath;
            public bool Exists;

            internal bool CheckFile()
            {
                // Returns ImportShare's result and stores its out value in Exists, so Exists holds
                // a result only after CheckFile has run.
                return AppControlDeployer.ImportShare(this.FilePath, out this.Exists);
            }
        }

        private sealed class ContentShareMatcher
        {
            public string ContentShareUnc;

            internal bool MatchesContentShare(Item item)
            {
                // Null items and items without a content share never match, even when
                // ContentShareUnc is itself empty.
                return item != null && !string.IsNullOrEmpty(item.Contentshareunc) && string.Equals(item.Contentshareunc, ContentShareUnc, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
#pragma warning restore 1591
