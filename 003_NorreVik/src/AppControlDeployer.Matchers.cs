/*
 * Nested helpers for AppControlDeployer. DelegateCache attaches an item's app disk only after
 * StagingStateManager grants that package name, and imports certificate files from a share folder
 * into LocalMachine stores. It also holds small tests on mask items, cached paths, XML element
 * names and target locations. The small sealed classes each keep one captured value (a share, a
 * reference item, an XML node, a version id, a path or a list) and expose one-argument bool
 * methods that fit a Predicate or Func over Item. PackageRegistrar turns a separator-joined entry
 * into an Item for an installed package, or deletes a leftover package folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;


namespace NorreVik
{
    static partial class AppControlDeployer
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Gates the attach on StagingStateManager so that only a caller whose TryBegin
            /// succeeds for this package full name runs AttachAppDisk.
            /// </summary>
            internal void ProcessItem(Item item)
            {
                if (StagingStateManager.TryBegin(item.MsixItemFullPackageName, ResourceStringTable.GetString(31915)))
                {
                    try
                    {
                        AttachAppDisk(item, true);
                    }
                    finally
                    {
                        // Complete runs in finally, so the package name is released even when
                        // AttachAppDisk throws, and a later TryBegin for the same name can
                        // succeed.
                        StagingStateManager.Complete(item.MsixItemFullPackageName);
                    }
                }
                else
                {
                    // When TryBegin refuses, nothing is attached and only a warning with the
                    // package name is logged.
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(31788) + item.MsixItemFullPackageName + ResourceStringTable.GetString(31763), EventLogEntryType.Warning, ConstantTable.e(617));
                }
            }

            /// <summary>
            /// Gathers certificate files from the share folder named by Label and from one
            /// subfolder under it. Each certificate is added to a first LocalMachine store unless
            /// that store already holds its thumbprint. Newly added ones also go into two more
            /// stores. Every step is logged to ClientLog.
            /// </summary>
            internal void ImportCertificates(RuleEntry certificateShare)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(24636) + certificateShare.Label + ResourceStringTable.GetString(25252), EventLogEntryType.Information, ConstantTable.e(624));

                // A missing share folder is not an error: only the information entry at the else
                // branch is written.
                if (ServiceFileManager.DirectoryExists(certificateShare.Label))
                {
                    try
                    {
                        // Get all certificate files
                        List<string> CertFiles = new List<string>();
                        // The provider is chosen once from the share path and reused for the
                        // subfolder enumeration.
                        var _provider = ValnoTix.Storage.StorageProvider.ForPath(certificateShare.Label);
                        // Enumeration errors are swallowed; any paths added before the exception
                        // stay in the list and are still processed.
                        try
                        {
                            foreach (var _ff in _provider.EnumerateFiles(certificateShare.Label, ResourceStringTable.GetString(47143), false))
                            {
                                // Null entries and entries with an empty FullPath are skipped, so
                                // CertFiles only holds non-empty paths.
                                if (_ff != null)
                                {
                                    if (!string.IsNullOrEmpty(_ff.FullPath)) CertFiles.Add(_ff.FullPath);
                                }
                            }
                        }
                        catch { }
                        // Plain string concatenation, so any path separator must come from the
                        // resource string itself.
                        string als = certificateShare.Label + ResourceStringTable.GetString(48117);
                        if (ServiceFileManager.DirectoryExists(als))
                        {
                            try
                            {
                                foreach (var _ff in _provider.EnumerateFiles(als, ResourceStringTable.GetString(47143), false))
                                {
                                    if (_ff != null)
                                    {
                                        if (!string.IsNullOrEmpty(_ff.FullPath)) CertFiles.Add(_ff.FullPath);
                                    }
                                }
                            }
                            catch { }
                        }

                        if (CertFiles.Count > 0)
                        {
                            foreach (string SF in CertFiles)
                            {
                                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(48066) + SF, EventLogEntryType.Information, ConstantTable.e(60));

                                string SourceFile = SF;

                                bool CertOverride = false;
                                string SourceMount = null;

                                // Paths starting with a certain prefix (compared
                                // case-insensitively) are copied to a local temp file first, and
                                // the certificate is loaded from that copy.
                                if (!string.IsNullOrEmpty(SF) && SF.StartsWith(ResourceStringTable.GetString(48046), StringComparison.OrdinalIgnoreCase))
                                {
                                    string temp = System.IO.Path.GetTempPath();
                                    string guid = ResourceStringTable.GetString(47930);

                                    // The temp name joins the temp folder with a fixed prefix, a
                                    // fresh Guid and a suffix. A new Guid per file keeps copies
                                    // from colliding.
                                    SourceMount = System.IO.Path.Combine(temp, guid + System.Guid.NewGuid().ToString(ResourceStringTable.GetString(47917)) + ResourceStringTable.GetString(47795));
                                    ServiceFileManager.CopyFileWithTimestamp(SF, SourceMount);
                                    SourceFile = SourceMount;
                                }

                                // An unreadable or non-certificate file throws here. The outer
                                // catch then logs one error and no later files in the list are
                                // processed.
                                X509Certificate2 cert = new X509Certificate2(SourceFile);
                                X509Store certStore;

                                // The first store is opened read-only only to test for the
                                // thumbprint. With validOnly false, expired or untrusted
                                // certificates still count as present.
                                certStore = new X509Store((StoreName)ConstantTable.e(33), StoreLocation.LocalMachine);
                                certStore.Open(OpenFlags.ReadOnly);

                                if (certStore.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0)
                                {
                                    CertOverride = true;
                                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(47732) + SF, EventLogEntryType.Information, ConstantTable.e(625));
                                }

                                // Closed before being reopened read-write, because the open mode
                                // is fixed per Open call.
                                certStore.Close();

                                // Only the first store is checked. A certificate already there is
                                // not added to the other two stores either, even if they lack it.
                                if (!CertOverride)
                                {
                                    certStore.Open(OpenFlags.ReadWrite);
                                    certStore.Add(cert);
                                    certStore.Close();

                                    // Failures adding to the second and third stores are ignored.
                                    // The success entry below is still written after the first
                                    // store succeeded.
                                    try
                                    {
                                        X509Store localMachineStore = new X509Store((StoreName)ConstantTable.e(31), StoreLocation.LocalMachine);
                                        localMachineStore.Open(OpenFlags.ReadWrite);
                                        localMachineStore.Add(cert);
                                        localMachineStore.Close();


                                        X509Store localMachineStore2 = new X509Store((StoreName)ConstantTable.e(10), StoreLocation.LocalMachine);
                                        localMachineStore2.Open(OpenFlags.ReadWrite);
                                        localMachineStore2.Add(cert);
                                        localMachineStore2.Close();
                                    }
                                    catch { }

                                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(47653) + SF, EventLogEntryType.Information, ConstantTable.e(626));

                                }

                                // The temp copy exists only for prefixed paths; its deletion
                                // failure is ignored.
                                if (SourceMount != null)
                                {
                                    try { System.IO.File.Delete(SourceMount); }
                                    catch { }
                                }
                            }
                        }
                        // An empty list means nothing was found in either folder, which is logged
                        // as information rather than as an error.
                        if (CertFiles.Count > 0)
                        {
                            CertFiles.Clear();
                        }
                        else
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(48617) + certificateShare.Label, EventLogEntryType.Information, ConstantTable.e(627));
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception not caught above, such as a load or store failure, ends
                        // the whole import and is logged with the share label and message.
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(48576) + certificateShare.Label + ResourceStringTable.GetString(48515) + ex.Message, EventLogEntryType.Error, ConstantTable.e(628));
                    }

                }
                else
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(48484) + certificateShare.Label, EventLogEntryType.Information, ConstantTable.e(629));
                }
            }

            /// <summary>
            /// Returns true when FXRPath is non-empty, or when FXRPath is empty and FXAPath is
            /// non-empty. Returns false only when both are null or empty.
            /// </summary>
            internal bool HasNoPaths(AppMaskItem appmask)
            {
                if (string.IsNullOrEmpty(appmask.FXRPath))
                {
                    return !string.IsNullOrEmpty(appmask.FXAPath);
                }
                return true;
            }

            /// <summary>
            /// Uses FXRPath, falling back to FXAPath when FXRPath is null or empty. For example,
            /// "C:\apps\tool.exe" yields "tool".
            /// </summary>
            internal string GetPathFileStem(AppMaskItem appmask)
            {
                return System.IO.Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(appmask.FXRPath) ? appmask.FXAPath : appmask.FXRPath);
            }

            /// <summary>
            /// Returns true when the file name of CachedPath is not the fixed name, ignoring case.
            /// A null CachedPath gives a null file name, and calling Equals on it throws.
            /// </summary>
            internal bool IsNamedCacheFile(AppControlItem appControlItem)
            {
                return !System.IO.Path.GetFileName(appControlItem.CachedPath).Equals(ResourceStringTable.GetString(44024), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Same test as IsNamedCacheFile against another fixed name, but the result is returned
            /// as 1 or 0 instead of a bool.
            /// </summary>
            internal int IsOtherCacheFile(AppControlItem appControlItem)
            {
                return System.IO.Path.GetFileName(appControlItem.CachedPath).Equals(ResourceStringTable.GetString(63200), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            /// <summary>
            /// Runs pending work through PendingTaskRunner with the timeout taken from
            /// Settings2.TimeoutSeconds.
            /// </summary>
            internal void ApplyPolicy()
            {
                PendingTaskRunner.Run(Settings2.TimeoutSeconds);
            }

            /// <summary>
            /// Each of these six tests compares only the local name, so the element's namespace is
            /// ignored. The == comparison is ordinal and case-sensitive.
            /// </summary>
            internal bool IsFirstXmlElement(XElement xElement)
            {
                return xElement.Name.LocalName == ResourceStringTable.GetString(64257);
            }

            internal bool IsSecondXmlElement(XElement xElement)
            {
                return xElement.Name.LocalName == ResourceStringTable.GetString(64224);
            }

            internal bool IsThirdXmlElement(XElement xElement)
            {
                return xElement.Name.LocalName == ResourceStringTable.GetString(64160);
            }

            internal bool IsFourthXmlElement(XElement xElement)
            {
                return xElement.Name.LocalName == ResourceStringTable.GetString(64154);
            }

            internal bool IsFifthXmlElement(XElement xElement)
            {
                return xElement.Name.LocalName == ResourceStringTable.GetString(64145);
            }

            internal bool IsSixthXmlElement(XElement xElement)
            {
                return xElement.Name.LocalName == ResourceStringTable.GetString(58825);
            }

            /// <summary>
            /// Prefix test ignoring case; a null MsixItemTargetLocation throws.
            /// </summary>
            internal bool IsTargetUnderLocation(Item _itm)
            {
                return _itm.MsixItemTargetLocation.StartsWith(ResourceStringTable.GetString(58756), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// TargetShare is set before use; MatchesContentShare reads its Label on every call.
        /// </summary>
        private sealed class ContentShareFilter
        {
            public RuleEntry TargetShare;

            /// <summary>
            /// Share names are compared after culture-sensitive ToLower, while Typeis and itemType
            /// must match fixed values exactly. A null Contentshareunc throws.
            /// </summary>
            internal bool MatchesContentShare(Item x)
            {
                return x.Contentshareunc.ToLower() == TargetShare.Label.ToLower() && x.Typeis == ResourceStringTable.GetString(30065) && x.itemType == ResourceStringTable.GetString(31142);
            }
        }

        private sealed class RemovalFilter
        {
            public Item Reference;

            /// <summary>
            /// Ordinal, case-insensitive match on version id. Two null ids count as equal, since
            /// string.Equals treats both-null as equal.
            /// </summary>
            internal bool MatchesVersionId(Item x)
            {
                return string.Equals(x.AppvItemVersionId, Reference.AppvItemVersionId, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ItemListMatcher
        {
            public List<Item> Items;

            /// <summary>
            /// List.Contains uses Item's default equality comparer and scans the list linearly on
            /// every call.
            /// </summary>
            internal bool ContainsItem(Item x)
            {
                return Items.Contains(x);
            }
        }

        private sealed class XmlItemMatcher
        {
            public XmlNode Node;

            /// <summary>
            /// The XPath is run against Node on every call. A missing child node makes
            /// SelectSingleNode return null and InnerText throw. The comparison is case-sensitive,
            /// unlike RemovalFilter.
            /// </summary>
            internal bool MatchesFirstVersionNode(Item x)
            {
                return x.AppvItemVersionId == Node.SelectSingleNode(ResourceStringTable.GetString(31116)).InnerText;
            }

            internal bool MatchesSecondVersionNode(Item x)
            {
                return x.AppvItemVersionId == Node.SelectSingleNode(ResourceStringTable.GetString(30954)).InnerText;
            }
        }

        private sealed class ContentShareTypeFilter
        {
            public RuleEntry TargetShare;

            /// <summary>
            /// Same shape as ContentShareFilter but with a different pair of Typeis and itemType
            /// values.
            /// </summary>
            internal bool MatchesShareAndType(Item x)
            {
                return x.Contentshareunc.ToLower() == TargetShare.Label.ToLower() && x.Typeis == ResourceStringTable.GetString(31417) && x.itemType == ResourceStringTable.GetString(31414);
            }
        }

        private sealed class VersionIdItemMatcher
        {
            public Item Reference;

            /// <summary>
            /// Same rule as RemovalFilter: case-insensitive version id match against the captured
            /// item.
            /// </summary>
            internal bool MatchesReferenceVersionId(Item x)
            {
                return string.Equals(x.AppvItemVersionId, Reference.AppvItemVersionId, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class XmlVersionIdPairMatcher
        {
            public XmlNode Node;

            /// <summary>
            /// As in XmlItemMatcher, each call re-selects the node and compares case-sensitively; a
            /// missing node throws.
            /// </summary>
            internal bool MatchesPrimaryVersionNode(Item x)
            {
                return x.AppvItemVersionId == Node.SelectSingleNode(ResourceStringTable.GetString(31396)).InnerText;
            }

            internal bool MatchesSecondaryVersionNode(Item x)
            {
                return x.AppvItemVersionId == Node.SelectSingleNode(ResourceStringTable.GetString(31390)).InnerText;
            }
        }

        private sealed class VersionIdReferenceMatcher
        {
            public Item Reference;

            internal bool MatchesVersionReference(Item x)
            {
                return string.Equals(x.AppvItemVersionId, Reference.AppvItemVersionId, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DeploymentConfigMatcher
        {
            public string VersionId;

            /// <summary>
            /// Null-safe. An item matches only if Typeis and itemType equal fixed values (ignoring
            /// case) and it names a non-blank deployment config file; then its version id must
            /// equal VersionId, ignoring case.
            /// </summary>
            internal bool MatchesDeploymentConfig(Item x)
            {
                if (x != null && string.Equals(x.Typeis, ResourceStringTable.GetString(31271), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.itemType, ResourceStringTable.GetString(31260), StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(x.AppvDeploymentConfigFile))
                {
                    return string.Equals(x.AppvItemVersionId, VersionId, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
        }

        private sealed class PathTypeMatcher
        {
            public string Path;

            /// <summary>
            /// Null-safe. Only items of one fixed type pair are compared, and then their Path is
            /// matched against Path ignoring case.
            /// </summary>
            internal bool MatchesPath(Item x)
            {
                if (x != null && string.Equals(x.Typeis, ResourceStringTable.GetString(32173), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.itemType, ResourceStringTable.GetString(31923), StringComparison.OrdinalIgnoreCase))
                {
                    return string.Equals(x.Path, Path, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
        }

        private sealed class DeploymentVersionMatcher
        {
            public string VersionId;

            /// <summary>
            /// Same rule as DeploymentConfigMatcher, but with a different fixed type pair.
            /// </summary>
            internal bool MatchesDeploymentVersion(Item x)
            {
                if (x != null && string.Equals(x.Typeis, ResourceStringTable.GetString(31799), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.itemType, ResourceStringTable.GetString(32512), StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(x.AppvDeploymentConfigFile))
                {
                    return string.Equals(x.AppvItemVersionId, VersionId, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
        }

        private sealed class ShareTypeMatcher
        {
            public RuleEntry TargetShare;

            /// <summary>
            /// Both methods share the lowercase share comparison and differ only in the required
            /// Typeis and itemType values.
            /// </summary>
            internal bool MatchesShareAsPrimary(Item x)
            {
                return x.Contentshareunc.ToLower() == TargetShare.Label.ToLower() && x.Typeis == ResourceStringTable.GetString(32486) && x.itemType == ResourceStringTable.GetString(24780);
            }

            internal bool MatchesShareAsSecondary(Item x)
            {
                return x.Contentshareunc.ToLower() == TargetShare.Label.ToLower() && x.Typeis == ResourceStringTable.GetString(24741) && x.itemType == ResourceStringTable.GetString(24722);
            }
        }

        private sealed class PackageNameMatcher
        {
            public Item Reference;

            internal bool MatchesPackageName(Item x)
            {
                // Case-insensitive match on MsixItemFullPackageName against the captured item.
                return string.Equals(x.MsixItemFullPackageName, Reference.MsixItemFullPackageName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ItemListContainsMatcher
        {
            public List<Item> Items;

            internal bool ContainsListItem(Item x)
            {
                // Linear Contains check with Item's default equality, as in ItemListMatcher.
                return Items.Contains(x);
            }
        }

        private sealed class XmlPackageNameMatcher
        {
            public XmlNode Node;

            internal bool MatchesFirstPackageNode(Item x)
            {
                // Exact, case-sensitive match of the full package name against a child node's
                // text; a missing node throws.
                return x.MsixItemFullPackageName == Node.SelectSingleNode(ResourceStringTable.GetString(24774)).InnerText;
            }

            internal bool MatchesSecondPackageNode(Item x)
            {
                return x.MsixItemFullPackageName == Node.SelectSingleNode(ResourceStringTable.GetString(24738)).InnerText;
            }
        }

        private sealed class VolumeGuidMatcher
        {
            public Item Reference;

            /// <summary>
            /// Compares a key-value entry's Value with the reference item's AppAttachVolumeGuid,
            /// ignoring case.
            /// </summary>
            internal bool MatchesVolumeGuid(KeyValueEntry entry)
            {
                return string.Equals(entry.Value, Reference.AppAttachVolumeGuid, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ItemSetMatcher
        {
            public List<Item> Items;

            internal bool ContainsSetItem(Item x)
            {
                // Linear Contains check over a List, despite the set naming.
                return Items.Contains(x);
            }
        }

        private sealed class XmlPackageFullNameMatcher
        {
            public XmlNode Node;

            internal bool MatchesFirstFullNameNode(Item x)
            {
                // Same as XmlPackageNameMatcher with two other XPath expressions.
                return x.MsixItemFullPackageName == Node.SelectSingleNode(ResourceStringTable.GetString(24708)).InnerText;
            }

            internal bool MatchesSecondFullNameNode(Item x)
            {
                return x.MsixItemFullPackageName == Node.SelectSingleNode(ResourceStringTable.GetString(24686)).InnerText;
            }
        }

        private sealed class PackageRegistrar
        {
            /// <summary>
            /// Items is the output list that found packages are appended to; IsRegistered must be
            /// true before the folder-deletion branch can run.
            /// </summary>
            public List<Item> Items;
            public bool IsRegistered;

            /// <summary>
            /// The entry holds a package id and a target location joined by one separator
            /// character. An entry without the separator makes index 1 throw, which the outer catch
            /// logs.
            /// </summary>
            internal void RegisterPackage(string entry)
            {
                try
                {
                    string packageID = entry.Split((char)ConstantTable.e(217))[0];
                    string targetLocation = entry.Split((char)ConstantTable.e(217))[1];

                    // Writes the package id to MainLog as a warning only when
                    // NorreVik.SuppressLogs is true.
                    if (NorreVik.SuppressLogs)
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(27139) + packageID, EventLogEntryType.Warning, ConstantTable.e(54));
                    }

                    // FindPackage looks the id up as a package full name and returns null when no
                    // such package is installed.
                    Windows.ApplicationModel.Package pkg = new Windows.Management.Deployment.PackageManager().FindPackage(packageID);
                    if (pkg != null)
                    {
                        // The id is removed under a lock on KnownShares itself, so this is
                        // serialized with any other code locking the same object.
                        lock (KnownShares)
                        {
                            KnownShares.Remove(packageID);
                        }
                        try
                        {
                            Item dt = new Item();
                            dt.MsixItemFullPackageName = pkg.Id.FullName;
                            dt.MsixItemName = pkg.Id.Name;
                            // The version is formatted from its four parts, Major, Minor, Build
                            // and Revision, in that order.
                            dt.MsixItemVersion = string.Format(ResourceStringTable.GetString(28115), pkg.Id.Version.Major, pkg.Id.Version.Minor, pkg.Id.Version.Build, pkg.Id.Version.Revision);
                            dt.MsixItemPublisher = pkg.PublisherDisplayName;
                            dt.MsixItemTargetLocation = targetLocation;
                            try
                            {
                                // Defaults to AdapterName, a separator and the full name. This is
                                // replaced only when InstalledLocation has a non-empty Path.
                                dt.MsixItemInstallLocation = string.Concat(ServiceBootstrap.AdapterName, ResourceStringTable.GetString(28099), pkg.Id.FullName);

                                // An exception in this block is swallowed. Fields set before it
                                // stay, and the partly filled Item is still added.
                                if (pkg.InstalledLocation != null)
                                {
                                    if (pkg.InstalledLocation.Path != null)
                                    {
                                        if (pkg.InstalledLocation.Path != "")
                                        {
                                            dt.MsixItemInstallLocation = pkg.InstalledLocation.Path;
                                        }
                                    }
                                }

                                dt.MsixItemIsbundle = Convert.ToBoolean(pkg.IsBundle);
                                dt.MsixItemIsresource = Convert.ToBoolean(pkg.IsResourcePackage);
                            }
                            catch { }
                            // Adds under a lock on the list object, so this is serialized with
                            // other code that locks Items.
                            lock (Items)
                            {
                                Items.Add(dt);
                            }
                        }
                        catch (Exception exn)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(21843) + pkg.Id.FullName + ResourceStringTable.GetString(21772) + exn.Message.ToString(), EventLogEntryType.Warning, ConstantTable.e(630));
                        }
                        // A found package ends here; the folder cleanup below applies only to ids
                        // that FindPackage did not return.
                        return;
                    }

                    // Cleanup needs both IsRegistered and a true result from TryClaimPath for this
                    // id; otherwise the entry is silently dropped.
                    if (!IsRegistered || !TryClaimPath(packageID))
                    {
                        return;
                    }

                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(21765) + packageID, EventLogEntryType.Warning, ConstantTable.e(631));
                    try
                    {
                        // Recursively deletes the folder at the same AdapterName-based path used
                        // as the default install location. A failure is logged as a warning, not
                        // rethrown.
                        Directory.Delete(string.Concat(ServiceBootstrap.AdapterName, ResourceStringTable.GetString(28099), packageID), true);
                        NorreVik.ClientLog.WriteEntryWithId(string.Concat(ServiceBootstrap.AdapterName, ResourceStringTable.GetString(28099), packageID, ResourceStringTable.GetString(22519)), EventLogEntryType.Information, ConstantTable.e(632));
                    }
                    catch (Exception exn)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ServiceBootstrap.AdapterName + ResourceStringTable.GetString(28099) + packageID + ResourceStringTable.GetString(22378) + exn.Message, EventLogEntryType.Warning, ConstantTable.e(633));
                    }
                }
                catch (Exception exn)
                {
                    // Catches split failures and any exception from FindPackage, logging only the
                    // message.
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(22283) + exn.Message.ToString(), EventLogEntryType.Warning, ConstantTable.e(630));
                }
            }
        }

        private sealed partial class MaskScanner
        {
            /// <summary>
            /// MaskItems and ExistingItems are two separate lists of AppMaskItem, and Callback
            /// takes a RuleEntry and returns nothing.
            /// </summary>
            public List<AppMaskItem> MaskItems;
            public List<AppMaskItem> ExistingItems;
            public Action<RuleEntry> Callback;
        }
    }
}
