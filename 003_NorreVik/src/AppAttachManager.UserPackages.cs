/*
 * Collects per-user session and package information for the user of a given session, mostly by
 * obtaining that session's user token through Uimp.TokenAccessor and running a capture or loader
 * callback under WindowsIdentity.RunImpersonated. Each impersonating method creates its result
 * holder up front, fills it inside the callback and closes the token in a finally block, so a
 * failure still returns the empty holder. LookupUserDetails resolves the user's SID and display
 * name through a directory context instead. FilterPackagesForReport narrows the shared
 * PendingState.Queue against a user's assignments and logs a report. GetInstalledPackages merges
 * impersonated, MSIX and shared-container results and logs a summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NorreVik;

internal static partial class AppAttachManager
{
    /// <summary>
    /// Returns the SessionRequest built inside capture.CaptureIdentity while impersonating the
    /// session's user. If token lookup or impersonation throws, the exception is swallowed and the
    /// empty SessionRequest created below is returned. sessionId selects the token, and userName
    /// only reaches the log text through capture.Source.
    /// </summary>
    internal static SessionRequest RunAsUserAndGetResult(int sessionId, string userName)
    {
        // The callback given to RunImpersonated takes no arguments, so the capture object carries
        // the input (Source) and the output (Target) across that boundary.
        var capture = new IdentityCapture();
        capture.Source = userName;
        capture.Target = new SessionRequest();
        // Starts from a handle wrapping zero so the finally block always has a handle to close,
        // even when TokenAccessor.GetUserToken throws before assigning one.
        var token = new SafeAccessTokenHandle(IntPtr.Zero);
        try
        {
            token = Uimp.TokenAccessor.GetUserToken(sessionId);
            WindowsIdentity.RunImpersonated(token, capture.CaptureIdentity);
        }
        catch (Exception ex)
        {
            // The warning is written only while NorreVik.SuppressLogs is true, and in both cases
            // the method still returns normally.
            if (NorreVik.SuppressLogs)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(229562) + capture.Source + ResourceStringTable.GetString(229477) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1118));
            }
        }
        finally
        {
            // The finally block runs on success and on failure, so the handle is closed whether it
            // is the real token or the zero-wrapping placeholder left when GetUserToken threw.
            token.Close();
            token.Dispose();
        }

        return capture.Target;
    }

    /// <summary>
    /// Splits userName into a domain and an account part, opens a directory context for that
    /// domain, and finds the matching UserPrincipal. Host receives the principal's SID string and
    /// User its display name. Any exception, from a missing separator to a principal that was not
    /// found, lands in the catch and yields a result with both fields null.
    /// </summary>
    internal static SessionRequest LookupUserDetails(int sessionId, string userName)
    {
        string domain = default;
        string accountName = default;
        PrincipalContext context = default;
        UserPrincipal principal = default;
        var result = new SessionRequest();
        try
        {
            // StringSplitOptions.None keeps empty segments. Index 0 is the text before the first
            // separator and index 1 the text up to the next separator. For "A<sep>b<sep>c", domain
            // is "A" and accountName is "b", and the rest is ignored. With no separator, index 1
            // throws IndexOutOfRangeException, which the catch turns into null fields.
            string[] separators =
            {
                ResourceStringTable.GetString(229443)
            };
            domain = userName.Split(separators, StringSplitOptions.None)[0];
            accountName = userName.Split(separators, StringSplitOptions.None)[1];
            context = DirectoryContextProvider.OpenContext(ResourceStringTable.GetString(229437), domain, false);
            // FindByIdentity returns null when no account matches, and the principal.Sid access
            // that follows then throws into the catch below.
            principal = UserPrincipal.FindByIdentity(context, accountName);
            if (NorreVik.SuppressLogs)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(229435) + accountName + ResourceStringTable.GetString(229387) + context.Name, EventLogEntryType.Warning, ConstantTable.e(1119));
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230393) + context.Name, EventLogEntryType.Warning, ConstantTable.e(1120));
                if (principal.Sid != null)
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230348) + principal.SamAccountName + ResourceStringTable.GetString(230324) + principal.Sid.ToString(), EventLogEntryType.Warning, ConstantTable.e(1121));
                }
                else
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230312), EventLogEntryType.Error, ConstantTable.e(1122));
                }
            }

            // User is assigned only when a display name exists; otherwise it keeps whatever value
            // the new SessionRequest started with.
            result.Host = principal.Sid.ToString();
            if (principal.DisplayName != null)
            {
                result.User = principal.DisplayName;
            }

            context.Dispose();
        }
        catch
        {
            // Both fields are cleared even if Host was already set before a later step threw, so a
            // half-filled result is not returned.
            result.Host = null;
            result.User = null;
        }

        return result;
    }

    /// <summary>
    /// Follows the same token, impersonate and close sequence as RunAsUserAndGetResult, but with
    /// IdentityFallbackCapture, which is given no user name. The failure warning is written
    /// regardless of SuppressLogs and names userName directly.
    /// </summary>
    internal static SessionRequest ImpersonateAndGetUserInfo(int sessionId, string userName)
    {
        var capture = new IdentityFallbackCapture();
        capture.Identity = new SessionRequest();
        var token = new SafeAccessTokenHandle(IntPtr.Zero);
        try
        {
            token = Uimp.TokenAccessor.GetUserToken(sessionId);
            WindowsIdentity.RunImpersonated(token, capture.CaptureIdentityFallback);
        }
        catch (Exception ex)
        {
            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230275) + userName + ResourceStringTable.GetString(230225) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1123));
        }
        finally
        {
            token.Close();
            token.Dispose();
        }

        return capture.Identity;
    }

    /// <summary>
    /// Narrows PendingState.Queue to records matching any of the assignments and passing
    /// DelegateCache's HasAnyListedEntry, then removes duplicates when Settings2.IsPinned is set.
    /// It then walks the records, adding each recognised one that does not clash with an earlier
    /// one to a report and to a selected list. It returns the selected list when it is non-empty,
    /// otherwise the filtered list, and on an outer exception it returns whatever packages held at
    /// that moment.
    /// </summary>
    private static List<SessionRecord> FilterPackagesForReport(string userName, List<ManifestSettings> assignments)
    {
        // The matcher holds the assignment list so its MatchesAnyItem method can serve as the
        // Where predicate against each queued record.
        var matcher = new ItemListMatcher();
        matcher.Items = assignments;
        var packages = new List<SessionRecord>();
        List<SessionRecord> result;
        try
        {
            // ToList takes a snapshot of the queue, so the later count comparison and loop work on
            // a fixed list.
            packages = PendingState.Queue.Where(matcher.MatchesAnyItem).ToList();
            packages = packages.Where(DelegateCache.Instance.HasAnyListedEntry).ToList();
            if (Settings2.IsPinned)
            {
                // The count is taken before deduplication so that the information entry is written
                // only when ExcludeDuplicatePackages actually removed at least one record.
                var countBefore = packages.Count;
                packages = ExcludeDuplicatePackages(packages);
                if (countBefore != packages.Count)
                {
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230219), EventLogEntryType.Information, ConstantTable.e(1124));
                }
            }

            var report = new StringBuilder();
            report.Append(ResourceStringTable.GetString(230066) + userName + ResourceStringTable.GetString(230020)).AppendLine();
            if (packages.Count > 0)
            {
                // selected is the set already reported. Each later record is checked against it
                // with the key matchers, so the first record in queue order wins and later ones
                // with the same key are only logged as skipped.
                var selected = new List<SessionRecord>();
                foreach (var package in packages)
                {
                    // A new matcher per record binds Reference to the current package, and its
                    // MatchesVersionKey and MatchesPathKey methods compare each already-selected
                    // record with that reference.
                    var keyMatcher = new VersionKeyMatcher();
                    keyMatcher.Reference = package;
                    try
                    {
                        // Records whose Title matches neither of the two recognised resource
                        // values are neither reported nor selected, so they drop out of the result
                        // whenever at least one other record is selected.
                        if (keyMatcher.Reference.Title == ResourceStringTable.GetString(230023))
                        {
                            if (selected.Any(keyMatcher.MatchesVersionKey))
                            {
                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230012) + keyMatcher.Reference.Schedule + ResourceStringTable.GetString(229970) + keyMatcher.Reference.Source + ResourceStringTable.GetString(229964) + keyMatcher.Reference.Target + ResourceStringTable.GetString(229958) + userName + ResourceStringTable.GetString(229945), EventLogEntryType.Information, ConstantTable.e(1125));
                            }
                            else
                            {
                                // A failure while formatting one record logs a warning and leaves
                                // that record out of selected; the loop continues with the next
                                // record.
                                try
                                {
                                    var dependencies = JoinDependencyNames(keyMatcher.Reference);
                                    report.Append(ResourceStringTable.GetString(229918) + keyMatcher.Reference.Schedule + ResourceStringTable.GetString(229908) + keyMatcher.Reference.Source + ResourceStringTable.GetString(229900) + keyMatcher.Reference.Target + ResourceStringTable.GetString(229895) + dependencies + ResourceStringTable.GetString(230897) + keyMatcher.Reference.IsHidden.ToString()).AppendLine();
                                    selected.Add(keyMatcher.Reference);
                                }
                                catch (Exception ex)
                                {
                                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230868) + ex.Message + ResourceStringTable.GetString(230814), EventLogEntryType.Warning, ConstantTable.e(1126));
                                }
                            }
                        }

                        // This second kind must also match a Label value. Its duplicates are
                        // detected with MatchesPathKey instead of MatchesVersionKey, and its
                        // report line shows IsFlagged where the first kind shows IsHidden.
                        if (keyMatcher.Reference.Title == ResourceStringTable.GetString(230790))
                        {
                            if (keyMatcher.Reference.Label == ResourceStringTable.GetString(230787))
                            {
                                if (selected.Any(keyMatcher.MatchesPathKey))
                                {
                                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230779) + keyMatcher.Reference.Notes + ResourceStringTable.GetString(229958) + userName + ResourceStringTable.GetString(229945), EventLogEntryType.Information, ConstantTable.e(1127));
                                }
                                else
                                {
                                    try
                                    {
                                        var dependencies = JoinDependencyNames(keyMatcher.Reference);
                                        report.Append(ResourceStringTable.GetString(230720) + keyMatcher.Reference.Source + ResourceStringTable.GetString(230700) + keyMatcher.Reference.Target + ResourceStringTable.GetString(229895) + dependencies + ResourceStringTable.GetString(230695) + keyMatcher.Reference.IsFlagged.ToString()).AppendLine();
                                        selected.Add(keyMatcher.Reference);
                                    }
                                    catch (Exception ex)
                                    {
                                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230673) + ex.Message + ResourceStringTable.GetString(230814), EventLogEntryType.Warning, ConstantTable.e(1128));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This outer per-record catch keeps one failing record from aborting the
                        // loop over the remaining packages.
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(230610) + userName + ResourceStringTable.GetString(230553) + ex.Message + ResourceStringTable.GetString(230547), EventLogEntryType.Warning, ConstantTable.e(1129));
                    }
                }

                // If nothing was selected, packages keeps the whole filtered list rather than
                // becoming empty. For example, three filtered records with no recognised Title are
                // all returned.
                if (selected.Count > 0)
                {
                    packages = selected;
                }
            }
            else
            {
                report.Append(ResourceStringTable.GetString(230512) + userName + ResourceStringTable.GetString(230492)).AppendLine();
            }

            var reportText = report.ToString();
            // A report longer than ConstantTable.e(128) is replaced by a one-line summary built
            // from packages.Count, which by then reflects the selection step.
            if (reportText.Length <= ConstantTable.e(128))
            {
                NorreVik.MainLog.WriteEntryWithId(reportText, EventLogEntryType.Information, ConstantTable.e(1130));
            }
            else
            {
                var summary = ResourceStringTable.GetString(230459) + packages.Count.ToString() + ResourceStringTable.GetString(230450) + userName + ResourceStringTable.GetString(230425);
                NorreVik.MainLog.WriteEntryWithId(summary, EventLogEntryType.Information, ConstantTable.e(1130));
            }

            result = packages;
        }
        catch (Exception ex)
        {
            var message = ResourceStringTable.GetString(231367) + userName + ResourceStringTable.GetString(230553) + ex.Message;
            // The same length check applies to the error text. When it is too long, the message is
            // rebuilt with ex.Message cut to at most ConstantTable.e(130) characters, and Math.Min
            // keeps Substring from exceeding the message length.
            if (message.Length <= ConstantTable.e(128))
            {
                NorreVik.MainLog.WriteEntryWithId(message, EventLogEntryType.Error, ConstantTable.e(1131));
            }
            else
            {
                var shortMessage = ResourceStringTable.GetString(231367) + userName + ResourceStringTable.GetString(230553) + ex.Message.Substring(0, Math.Min(ex.Message.Length, ConstantTable.e(130))) + ResourceStringTable.GetString(231319);
                NorreVik.MainLog.WriteEntryWithId(shortMessage, EventLogEntryType.Error, ConstantTable.e(1131));
            }

            // packages may still be the empty list created at the start, or a partly filtered
            // list, depending on which step threw.
            result = packages;
        }

        return result;
    }

    /// <summary>
    /// Returns true only when a file formed from AdapterName, the package full name and a resource
    /// suffix exists, and the matching directory's attributes contain every bit of
    /// ConstantTable.e(468). Any exception yields false.
    /// </summary>
    internal static bool CheckSharedFolderDirectory(string packageFullName)
    {
        var result = false;
        try
        {
            // File.Exists returns false rather than throwing for an invalid or inaccessible path,
            // which sends such packages to the false branch.
            if (File.Exists(ServiceBootstrap.AdapterName + ResourceStringTable.GetString(231268) + packageFullName + ResourceStringTable.GetString(231270)))
            {
                var directory = new DirectoryInfo(ServiceBootstrap.AdapterName + ResourceStringTable.GetString(231268) + packageFullName);
                // HasFlag requires all bits of the given value to be set, not just one of them.
                if (directory.Attributes.HasFlag((FileAttributes)ConstantTable.e(468)))
                {
                    result = true;
                }
            }
            else
            {
                result = false;
            }
        }
        catch
        {
            result = false;
        }

        return result;
    }

    /// <summary>
    /// A null or empty Tags list yields a fixed fallback string instead of an empty join, so the
    /// report always shows something in the dependency position.
    /// </summary>
    private static string JoinDependencyNames(SessionRecord record)
    {
        if (record.Tags != null && record.Tags.Count > 0)
        {
            return string.Join(ResourceStringTable.GetString(231248), record.Tags);
        }

        return ResourceStringTable.GetString(231251);
    }

    /// <summary>
    /// Mirrors JoinDependencyNames for Members, with its own separator and fallback strings.
    /// </summary>
    private static string JoinFamilyNames(SessionRecord record)
    {
        if (record.Members != null && record.Members.Count > 0)
        {
            return string.Join(ResourceStringTable.GetString(231243), record.Members);
        }

        return ResourceStringTable.GetString(231238);
    }

    /// <summary>
    /// Adds up to three sources to loader.Packages in this order: the impersonated LoadPackages
    /// callback when loadAsUser is set, then MSIX packages for userSid and shared containers when
    /// queryMsix is set. It then logs a summary and returns the list.
    /// </summary>
    internal static List<Item> GetInstalledPackages(int sessionId, string userName, string userSid, bool loadAsUser, bool queryMsix, bool includeUnmanaged, bool reportUnmanaged)
    {
        var loader = new PackageLoader();
        loader.Packages = new List<Item>();
        if (loadAsUser)
        {
            var token = new SafeAccessTokenHandle(IntPtr.Zero);
            try
            {
                token = Uimp.TokenAccessor.GetUserToken(sessionId);
                WindowsIdentity.RunImpersonated(token, loader.LoadPackages);
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(231234) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1132));
                // Returning from the catch still runs the finally, so the token is closed. The
                // MSIX query and the summary are skipped, and any items loaded before the failure
                // are returned.
                return loader.Packages;
            }
            finally
            {
                token.Close();
                token.Dispose();
            }
        }

        if (queryMsix)
        {
            try
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(231172) + userName, EventLogEntryType.Information, ConstantTable.e(1133));
                var packageManager = new Windows.Management.Deployment.PackageManager();
                IEnumerable<Windows.ApplicationModel.Package> installed = null;
                // Where is deferred, so the package enumeration and the IsNotStoreSigned filter
                // run once for Count() and again for the foreach.
                installed = packageManager.FindPackagesForUser(userSid).Where(DelegateCache.Instance.IsNotStoreSigned);
                if (installed.Count() > 0)
                {
                    var unmanaged = new List<string>();
                    foreach (var package in installed)
                    {
                        try
                        {
                            // Packages that pass the shared-folder check are always added. Other
                            // packages are recorded by full name and added only when
                            // includeUnmanaged is set, with fields identical to managed items, so
                            // the returned list alone does not tell them apart.
                            if (CheckSharedFolderDirectory(package.Id.FullName))
                            {
                                var item = new Item();
                                item.MsixItemFullPackageName = package.Id.FullName;
                                item.Typeis = ResourceStringTable.GetString(231131);
                                // The version string is produced by a resource format string from
                                // the four parts Major, Minor, Build and Revision.
                                item.MsixItemVersion = string.Format(ResourceStringTable.GetString(231120), package.Id.Version.Major, package.Id.Version.Minor, package.Id.Version.Build, package.Id.Version.Revision);
                                item.MsixItemName = package.Id.Name;
                                item.MsixItemType = ResourceStringTable.GetString(231104);
                                loader.Packages.Add(item);
                            }
                            else
                            {
                                unmanaged.Add(package.Id.FullName);
                                if (includeUnmanaged)
                                {
                                    var item = new Item();
                                    item.MsixItemVersion = string.Format(ResourceStringTable.GetString(231120), package.Id.Version.Major, package.Id.Version.Minor, package.Id.Version.Build, package.Id.Version.Revision);
                                    item.MsixItemType = ResourceStringTable.GetString(231104);
                                    item.Typeis = ResourceStringTable.GetString(231131);
                                    item.MsixItemName = package.Id.Name;
                                    item.MsixItemFullPackageName = package.Id.FullName;
                                    loader.Packages.Add(item);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one package logs its full name and moves on to the next
                            // package.
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(231096) + package.Id.FullName + ResourceStringTable.GetString(231033) + ex.Message.ToString(), EventLogEntryType.Warning, ConstantTable.e(1134));
                        }
                    }

                    if (unmanaged.Count > 0)
                    {
                        // The unmanaged list goes to ClientLog only when reportUnmanaged is set,
                        // as a header line followed by one full package name per line.
                        if (reportUnmanaged)
                        {
                            var unmanagedReport = new StringBuilder();
                            unmanagedReport.Append(ResourceStringTable.GetString(231026) + userName + ResourceStringTable.GetString(230984)).AppendLine();
                            foreach (var fullName in unmanaged)
                            {
                                unmanagedReport.Append(fullName).AppendLine();
                            }

                            NorreVik.ClientLog.WriteEntryWithId(unmanagedReport.ToString(), EventLogEntryType.Information, ConstantTable.e(1135));
                        }
                    }
                }

                installed = null;
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(231934) + userName + ResourceStringTable.GetString(231865) + ex.Message.ToString(), EventLogEntryType.Warning, ConstantTable.e(1136));
            }

            // Shared containers are still queried when the MSIX query failed, because that query
            // has its own catch.
            if (SharedContainerHelper.IsSharedContainerApiPresent())
            {
                try
                {
                    foreach (SharedContainerInfo container in SharedContainerHelper.GetUserContainers(userSid))
                    {
                        // Container items share the MSIX Typeis value but have their own
                        // MsixItemType and an empty version. They carry MsixSharedContainerId
                        // instead of a full package name.
                        var item = new Item();
                        item.Typeis = ResourceStringTable.GetString(231131);
                        item.MsixItemType = ResourceStringTable.GetString(231851);
                        item.MsixItemVersion = "";
                        item.MsixItemName = container.Name;
                        item.MsixSharedContainerId = container.Id;
                        loader.Packages.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(231835) + userName + ResourceStringTable.GetString(231787) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1137));
                }
            }
        }

        var summary = new StringBuilder();
        summary.Append(ResourceStringTable.GetString(231773) + userName).AppendLine();
        if (loader.Packages.Count > 0)
        {
            // Items whose Typeis matches the first value print Appv fields, showing
            // AppvItemVersion or AppvItemVersionId depending on AppvItemType. Items whose Typeis
            // matches the MSIX value print Msix fields. Items with any other Typeis are left out
            // of the summary but are still returned.
            foreach (var item in loader.Packages)
            {
                if (item.Typeis == ResourceStringTable.GetString(231731))
                {
                    if (item.AppvItemType == ResourceStringTable.GetString(231104))
                    {
                        summary.Append(ResourceStringTable.GetString(231720) + item.AppvItemType + ResourceStringTable.GetString(231718) + item.AppvItemName + ResourceStringTable.GetString(231710) + item.AppvItemVersion).AppendLine();
                    }
                    else
                    {
                        summary.Append(ResourceStringTable.GetString(231720) + item.AppvItemType + ResourceStringTable.GetString(231718) + item.AppvItemName + ResourceStringTable.GetString(231697) + item.AppvItemVersionId).AppendLine();
                    }
                }

                if (item.Typeis == ResourceStringTable.GetString(231131))
                {
                    summary.Append(ResourceStringTable.GetString(231686) + item.MsixItemType + ResourceStringTable.GetString(231718) + item.MsixItemName + ResourceStringTable.GetString(231710) + item.MsixItemVersion).AppendLine();
                }
            }
        }
        else
        {
            // An empty list still produces an entry, with a fallback line under the header.
            summary.Append(ResourceStringTable.GetString(231676)).AppendLine();
        }

        NorreVik.MainLog.WriteEntryWithId(summary.ToString(), EventLogEntryType.Information, ConstantTable.e(1138));
        return loader.Packages;
    }
}
