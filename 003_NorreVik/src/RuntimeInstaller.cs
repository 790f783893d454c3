/*
 * Makes sure a runtime framework package is installed at a required minimum version and
 * architecture, and stages a copy stored beside the executing assembly when it is not.
 * InstallPendingItems reads a family name and minimum version from each qualifying installed
 * package's own manifest and passes them to InstallRuntime. InstallRuntime checks installed
 * packages and takes a staging slot through StagingStateManager. It then confirms the stored
 * package fits the request, stages it with PackageManager and checks again. The stored package's
 * identity is read once from its zip manifest and cached under ManifestLock for the rest of the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.System;

namespace NorreVik
{
    /// <summary>
    /// Static, so every caller shares the one cached manifest; apart from that cache, no state is
    /// kept between calls.
    /// </summary>
    internal static class RuntimeInstaller
    {
        internal const string RuntimePackageName = "Microsoft.WindowsAppRuntime.1.4";

        private const string RuntimePackageFileName = "Microsoft.WindowsAppRuntime.1.4.msix";

        /// <summary>
        /// unchecked is needed because the literal exceeds int.MaxValue; the cast wraps it to the
        /// negative int that Exception.HResult reports.
        /// </summary>
        private const int DependencyResolutionFailedHResult = unchecked((int)0x80073CF3);
        private const string RuntimeDisplayName = "Microsoft.WindowsAppRuntime.1.4 (built-in runtime)";

        /// <summary>
        /// Compared with the integer value of DeploymentWaiter.WaitOrCancel's result;
        /// DoStagingWithPackageManager treats a match as the short wait running out.
        /// </summary>
        private const int WaitTimedOut = 1;

        /// <summary>
        /// Guards manifestLoaded and cachedManifest, which are written only inside
        /// ResolveCandidate's Monitor block and LoadFingerprintFromManifest, called from within it.
        /// </summary>
        private static readonly object ManifestLock = new object();
        private static bool manifestLoaded = false;
        private static RuntimeManifest cachedManifest = null;

        /// <summary>
        /// Rebuilt on every read from the assembly's directory plus two fixed relative segments.
        /// The same path is opened as a zip and passed to StagePackageAsync as an absolute Uri, so
        /// it must stay absolute.
        /// </summary>
        internal static string ManifestPath
        {
            get
            {
                string baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return Path.Combine(baseDir, ResourceStringTable.GetString(24102), ResourceStringTable.GetString(24078));
            }
        }

        /// <summary>
        /// A failure counts as a missing package when the text contains a fixed marker
        /// (case-insensitive) or ex carries DependencyResolutionFailedHResult. The text test runs
        /// first, so ex may be null when the text already matches.
        /// </summary>
        internal static bool IsPackageMissing(Exception ex, string text)
        {
            if (!string.IsNullOrEmpty(text) && text.IndexOf(ResourceStringTable.GetString(16786), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Reading HResult is wrapped so that a throwing exception object yields false instead
            // of escaping.
            try
            {
                return ex != null && ex.HResult == DependencyResolutionFailedHResult;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds an installed package by full name and reads its manifest from disk. The first
        /// element whose local name and one attribute match fixed values supplies fp and v from two
        /// of its attributes. Any missing piece or exception returns false. In that case v and fp
        /// stay null, but arch may already hold the found package's architecture.
        /// </summary>
        internal static bool TryGetInstalledPackage(string packageName, out Version v, out string fp, out ProcessorArchitecture arch)
        {
            v = null;
            fp = null;
            arch = ProcessorArchitecture.Neutral;

            try
            {
                Package pkg = new PackageManager().FindPackage(packageName);
                if (pkg == null) return false;

                arch = pkg.Id.Architecture;

                // A manifest path that does not exist counts as not installed rather than as an
                // error.
                string appxManifest = StagingStateManager.GetPackagePath(pkg, packageName);
                if (!File.Exists(appxManifest)) return false;

                XDocument manifestDoc = XDocument.Load(appxManifest);
                XElement fpElement = manifestDoc.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName == ResourceStringTable.GetString(16682) && string.Equals((string)e.Attribute(ResourceStringTable.GetString(16570)), ResourceStringTable.GetString(16567), StringComparison.OrdinalIgnoreCase));
                if (fpElement == null) return false;

                fp = (string)fpElement.Attribute(ResourceStringTable.GetString(16660));
                string ver = (string)fpElement.Attribute(ResourceStringTable.GetString(16602));
                if (ver == null) ver = ResourceStringTable.GetString(16578);
                if (!Version.TryParse(ver, out Version ev))
                    ev = new Version(0, 0, 0, 0);
                v = ev;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only items whose target location equals a fixed value and that name a full package are
        /// processed; nulls and other items are skipped silently. InstallRuntime's result is
        /// ignored. An exception escaping the loop stops the remaining items and is logged once,
        /// with phase in the message.
        /// </summary>
        internal static void InstallPendingItems(List<Item> items, string phase)
        {
            try
            {
                if (items == null) return;
                foreach (Item it in items)
                {
                    if (it == null) continue;
                    if (it.MsixItemTargetLocation != ResourceStringTable.GetString(16535)) continue;
                    if (string.IsNullOrEmpty(it.MsixItemFullPackageName)) continue;
                    if (!TryGetInstalledPackage(it.MsixItemFullPackageName, out Version v, out string fp, out ProcessorArchitecture arch)) continue;
                    InstallRuntime(v, fp, arch, it.MsixItemFullPackageName);
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(16482) + phase + ResourceStringTable.GetString(17307) + ex.Message,
                    EventLogEntryType.Warning, 655);
            }
        }

        /// <summary>
        /// Returns Existing when the requirement was met without waiting, Installed when it became
        /// met after staging or waiting, and Missing otherwise, including on any exception.
        /// Example: in attempt 0 nothing is found and TryBegin returns false, so the call waits and
        /// sets waited; attempt 1 then finds the package and returns Installed.
        /// </summary>
        internal static PackageOrigin InstallRuntime(Version effectiveMinVersion, string packageFamilyName, ProcessorArchitecture arch, string childPackageFullName)
        {
            try
            {
                if (effectiveMinVersion == null)
                    effectiveMinVersion = new Version(0, 0, 0, 0);

                bool waited = false;
                // At most two rounds of checking, taking the staging slot or waiting. If neither
                // round returns, one final check picks Installed or Missing.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (IsAtLeastTargetInstalled(effectiveMinVersion, packageFamilyName, arch))
                        return waited ? PackageOrigin.Installed : PackageOrigin.Existing;

                    if (StagingStateManager.TryBegin(ResourceStringTable.GetString(17285), ResourceStringTable.GetString(17119)))
                    {
                        try
                        {
                            // Checked again once TryBegin succeeds, because the package may have
                            // been staged between the first check and taking the slot.
                            if (IsAtLeastTargetInstalled(effectiveMinVersion, packageFamilyName, arch))
                                return waited ? PackageOrigin.Installed : PackageOrigin.Existing;
                            if (!AreRuntimeConditionsSatisfied(effectiveMinVersion, packageFamilyName, arch, childPackageFullName))
                                return PackageOrigin.Missing;
                            return DoStagingWithPackageManager(effectiveMinVersion, packageFamilyName, arch, childPackageFullName)
                                ? PackageOrigin.Installed
                                : PackageOrigin.Missing;
                        }
                        finally
                        {
                            // Runs on every exit from the block, including the early returns, so
                            // the slot taken by TryBegin is always handed back.
                            StagingStateManager.Complete(ResourceStringTable.GetString(17285));
                        }
                    }

                    // Reached only when TryBegin returned false; waits up to RefreshInterval
                    // before the next round.
                    StagingStateManager.WaitUntilNotStaging(ResourceStringTable.GetString(17285), StagingStateManager.RefreshInterval);
                    waited = true;
                }

                return IsAtLeastTargetInstalled(effectiveMinVersion, packageFamilyName, arch)
                    ? PackageOrigin.Installed
                    : PackageOrigin.Missing;
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(17109) + childPackageFullName + ResourceStringTable.GetString(17030) + ex.Message,
                    EventLogEntryType.Warning, 655);
                return PackageOrigin.Missing;
            }
        }

        /// <summary>
        /// Looks for an installed package at or above v whose architecture matches and whose status
        /// verifies. When fp is empty, the stored manifest's FullName is used instead. If that is
        /// unavailable too, every package is scanned for a fixed name.
        /// </summary>
        private static bool IsAtLeastTargetInstalled(Version v, string fp, ProcessorArchitecture arch)
        {
            PackageManager pm = new PackageManager();

            string foundFp;
            if (!string.IsNullOrEmpty(fp))
            {
                foundFp = fp;
            }
            else
            {
                RuntimeManifest cand = ResolveCandidate();
                foundFp = cand?.FullName;
            }

            IEnumerable<Package> packages = !string.IsNullOrEmpty(foundFp)
                ? pm.FindPackages(ResourceStringTable.GetString(17442), foundFp)
                : pm.FindPackages().Where(p => string.Equals(p.Id.Name, ResourceStringTable.GetString(41922), StringComparison.OrdinalIgnoreCase));

            foreach (var p in packages)
            {
                // Any package whose identity or status access throws is skipped, and the scan goes
                // on.
                try
                {
                    if (new Version((int)p.Id.Version.Major, (int)p.Id.Version.Minor, (int)p.Id.Version.Build, (int)p.Id.Version.Revision) >= v)
                    {
                        if (ArchitectureMatches(p.Id.Architecture, arch))
                        {
                            if (p.Status.VerifyIsOK())
                                return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Either an exact match or Neutral on either side; e.g. X64 against Neutral matches, but
        /// X64 against Arm64 does not. Because ParseArchitecture maps unknown text to Neutral, an
        /// unreadable architecture matches any target.
        /// </summary>
        private static bool ArchitectureMatches(ProcessorArchitecture pkgArch, ProcessorArchitecture targetArch)
        {
            if (pkgArch == targetArch) return true;
            if (pkgArch == ProcessorArchitecture.Neutral || targetArch == ProcessorArchitecture.Neutral) return true;
            return false;
        }

        /// <summary>
        /// Decides whether staging the stored package could meet the request. It must load, its
        /// FullName must equal fp when fp is given, its version must be at least v, and its
        /// architecture must match. The first failing test is logged with both values and ends the
        /// check.
        /// </summary>
        private static bool AreRuntimeConditionsSatisfied(Version v, string fp, ProcessorArchitecture arch, string childPackageFullName)
        {
            RuntimeManifest cand = ResolveCandidate();
            if (cand == null)
                return false;

            if (!string.IsNullOrEmpty(fp) && !string.Equals(fp, cand.FullName, StringComparison.OrdinalIgnoreCase))
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(18230) + childPackageFullName + ResourceStringTable.GetString(18102) + fp + ResourceStringTable.GetString(18042) + cand.FullName + ResourceStringTable.GetString(18013),
                    EventLogEntryType.Warning, 655);
                return false;
            }
            if (cand.Version < v)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(18230) + childPackageFullName + ResourceStringTable.GetString(18917) + v?.ToString() + ResourceStringTable.GetString(18864) + cand.Version?.ToString() + ResourceStringTable.GetString(18823),
                    EventLogEntryType.Warning, 655);
                return false;
            }
            if (!ArchitectureMatches(cand.Architecture, arch))
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(18230) + childPackageFullName + ResourceStringTable.GetString(18688) + arch.ToString() + ResourceStringTable.GetString(18691) + cand.Architecture.ToString() + ResourceStringTable.GetString(18823),
                    EventLogEntryType.Warning, 655);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports success only if IsAtLeastTargetInstalled confirms the package after staging. It
        /// is called only after AreRuntimeConditionsSatisfied returned true, and the manifest is
        /// cached, so cand is non-null here.
        /// </summary>
        private static bool DoStagingWithPackageManager(Version v, string fp, ProcessorArchitecture arch, string childPackageFullName)
        {
            string localPath = ManifestPath;
            RuntimeManifest cand = ResolveCandidate();

            // Recorded before deployment starts; on a timeout the matching release is tied to the
            // operation's completion instead.
            StagingStateManager.RecordAttempt(ResourceStringTable.GetString(19102));

            var op = new PackageManager().StagePackageAsync(new Uri(localPath, UriKind.Absolute), null, DeploymentOptions.None);
            var totalSw = Stopwatch.StartNew();
            var waiter = new DeploymentWaiter(op);

            // Waits at most ShortRetryDelay. On a timeout, false is returned without closing op,
            // and the completion callback takes over releasing the recorded attempt.
            if ((int)waiter.WaitOrCancel(StagingStateManager.ShortRetryDelay) == WaitTimedOut)
            {
                waiter.SetCompletedCallback(() => StagingStateManager.ReleaseAttempt(ResourceStringTable.GetString(43496)));
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(19049) + localPath + ResourceStringTable.GetString(18983)
                    + childPackageFullName + ResourceStringTable.GetString(18963) + StagingStateManager.ShortRetryDelay.TotalMinutes.ToString() + ResourceStringTable.GetString(19957),
                    EventLogEntryType.Warning, 655);
                return false;
            }

            // The stopwatch covers only a wait that finished in time; it is reported in seconds in
            // the success entry.
            totalSw.Stop();

            bool installed = false;
            // A Completed status is not enough on its own; installed becomes true only when the
            // package now shows up with the required version, architecture and a verified status.
            if (op.Status == AsyncStatus.Completed)
            {
                installed = IsAtLeastTargetInstalled(v, fp, arch);
                if (installed)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(19917) + localPath + ResourceStringTable.GetString(19817) + cand.Version?.ToString()
                        + ResourceStringTable.GetString(19804) + childPackageFullName + ResourceStringTable.GetString(19762) + totalSw.Elapsed.TotalSeconds.ToString() + ResourceStringTable.GetString(19753),
                        EventLogEntryType.Information, 656);
                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(20341) + localPath + ResourceStringTable.GetString(20266)
                        + childPackageFullName + ResourceStringTable.GetString(20245),
                        EventLogEntryType.Warning, 655);
                }
            }
            else if (op.Status == AsyncStatus.Error)
            {
                // The deployment result's ErrorText is logged next to StagingStateManager's
                // description of the failure.
                var st = op.GetResults();
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(20185) + localPath + ResourceStringTable.GetString(20266)
                    + childPackageFullName + ResourceStringTable.GetString(20118) + StagingStateManager.DescribeDeploymentError(op, st) + ResourceStringTable.GetString(20104) + st.ErrorText,
                    EventLogEntryType.Warning, 655);
            }
            else
            {
                // Any other final status gets a message that depends on whether the waiter
                // requested a cancel.
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(20185) + localPath + ResourceStringTable.GetString(20266)
                    + childPackageFullName + ResourceStringTable.GetString(20087)
                    + (waiter.IsCancelRequested
                        ? ResourceStringTable.GetString(45558) + StagingStateManager.ShortRetryDelay.TotalMinutes.ToString() + ResourceStringTable.GetString(45487)
                        : ResourceStringTable.GetString(20034)),
                    EventLogEntryType.Warning, 655);
            }

            // Errors from Close are ignored, so they cannot change the returned result.
            try { op.Close(); } catch { }
            return installed;
        }

        /// <summary>
        /// Loads the stored manifest at most once per process. manifestLoaded is set before
        /// loading, so a failed load is cached as null and never retried. The lockTaken form
        /// releases the monitor only if it was actually acquired.
        /// </summary>
        private static RuntimeManifest ResolveCandidate()
        {
            object fpLock = ManifestLock;
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(fpLock, ref lockTaken);
                if (!manifestLoaded)
                {
                    manifestLoaded = true;
                    cachedManifest = LoadFingerprintFromManifest();
                }
                return cachedManifest;
            }
            finally
            {
                if (lockTaken)
                    System.Threading.Monitor.Exit(fpLock);
            }
        }

        /// <summary>
        /// Opens the stored MSIX as a zip, reads a fixed entry and takes the first element with a
        /// fixed local name. A missing file is logged and returns null. A missing entry or element,
        /// an absent or malformed version (Version.Parse throws) or an unexpected Name all throw,
        /// and the catch logs the error and returns null.
        /// </summary>
        private static RuntimeManifest LoadFingerprintFromManifest()
        {
            string localPath = ManifestPath;

            if (!File.Exists(localPath))
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(45817) + localPath + ResourceStringTable.GetString(45714),
                    EventLogEntryType.Warning, 657);
                return null;
            }

            try
            {
                XElement fpElement;
                using (ZipArchive zip = ZipFile.OpenRead(localPath))
                {
                    ZipArchiveEntry manifestEntry = zip.GetEntry(ResourceStringTable.GetString(46404));
                    if (manifestEntry == null)
                        throw new InvalidDataException(ResourceStringTable.GetString(46365));

                    using (Stream s = manifestEntry.Open())
                    {
                        fpElement = XDocument.Load(s).Descendants()
                            .FirstOrDefault(e => e.Name.LocalName == ResourceStringTable.GetString(43418));
                    }
                }

                if (fpElement == null)
                    throw new InvalidDataException(ResourceStringTable.GetString(46324));

                var result = new RuntimeManifest
                {
                    Name = (string)fpElement.Attribute(ResourceStringTable.GetString(46276)),
                    FullName = (string)fpElement.Attribute(ResourceStringTable.GetString(46251)),
                    Version = Version.Parse((string)fpElement.Attribute(ResourceStringTable.GetString(46221))),
                    Architecture = ParseArchitecture((string)fpElement.Attribute(ResourceStringTable.GetString(46165)))
                };

                if (!string.Equals(result.Name, ResourceStringTable.GetString(46147), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(ResourceStringTable.GetString(46115) + result.Name + ResourceStringTable.GetString(46834));

                // Also stored here directly; the only caller, ResolveCandidate, holds ManifestLock
                // while this runs.
                cachedManifest = result;
                return cachedManifest;
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(46722) + localPath + ResourceStringTable.GetString(47338) + ex.Message + ResourceStringTable.GetString(45714),
                    EventLogEntryType.Warning, 657);
                return null;
            }
        }

        /// <summary>
        /// Null falls back to a fixed default string before lowercasing, so matching ignores case.
        /// Four fixed values map to X86, X64, Arm and Arm64, and anything else becomes Neutral.
        /// </summary>
        private static ProcessorArchitecture ParseArchitecture(string n)
        {
            string value = (n ?? ResourceStringTable.GetString(47740)).ToLowerInvariant();
            if (value == ResourceStringTable.GetString(47657)) return ProcessorArchitecture.X86;
            if (value == ResourceStringTable.GetString(43062)) return ProcessorArchitecture.X64;
            if (value == ResourceStringTable.GetString(43058)) return ProcessorArchitecture.Arm;
            if (value == ResourceStringTable.GetString(43054)) return ProcessorArchitecture.Arm64;
            return ProcessorArchitecture.Neutral;
        }

        /// <summary>
        /// Identity of the stored runtime package as read from its manifest. FullName is the value
        /// compared with family names in IsAtLeastTargetInstalled and
        /// AreRuntimeConditionsSatisfied.
        /// </summary>
        private class RuntimeManifest
        {
            internal string Name;
            internal string FullName;
            internal Version Version;
            internal ProcessorArchitecture Architecture;
        }
    }
}
