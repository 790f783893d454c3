/*
 * Builds the list of groups a signed-in session user belongs to and writes a summary of the
 * outcome to the main log. On a domain-joined machine the groups in the user's token are merged
 * with a directory lookup. That lookup is retried under the process identity when it returns
 * nothing outside console mode. The code then runs a further step impersonating the user. Off a
 * domain, only the token groups and an impersonated step are used. GetGroupsWithFallback follows a
 * similar ladder of attempts for session details. QueryAdGroups, EscapeLdapFilter and
 * GetAccountDomainSid are lower-level directory and SID helpers, and GetAccountDomainSid caches
 * its answer in shared static fields.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Security.Principal;
using System.Text;

namespace NorreVik
{
    internal static partial class AppAttachManager
    {
        /// <summary>
        /// Returns a success flag and the merged group list for the user in the given session.
        /// Failures are logged rather than thrown, so a caller gets (false, empty list) when
        /// nothing could be read. A non-empty list ends with one extra marker entry.
        /// </summary>
        private static ValueTuple<bool, List<ManifestSettings>> LoadGroupMembership(int sessionId, string userName)
        {
            // The same state object is handed to request.Result and lookup.Result, so the actions
            // run under impersonation can reach the list and flag that this method returns.
            GroupLookupState state = new GroupLookupState();
            state.Name = userName;
            state.Accounts = new List<ManifestSettings>();
            state.Succeeded = false;
            try
            {
                if (DomainManager.IsComputerInDomain())
                {
                    GroupLookupRequest request = new GroupLookupRequest();
                    request.Result = state;
                    string[] separator = new string[] { ResourceStringTable.GetString(235257) };
                    // Index 0 of the split is taken as the domain and index 1 as the account. A
                    // name without the separator makes index 1 throw, and the outer catch then
                    // returns (false, empty list).
                    request.Domain = state.Name.Split(separator, StringSplitOptions.None)[0];
                    string accountName = state.Name.Split(separator, StringSplitOptions.None)[1];

                    // The handle starts as a zero handle so that the finally block has an object
                    // to close even when GetUserToken throws.
                    SafeAccessTokenHandle userToken = new SafeAccessTokenHandle(IntPtr.Zero);
                    try
                    {
                        userToken = Uimp.TokenAccessor.GetUserToken(sessionId);
                        // The token's groups form the starting list. The directory results below
                        // are merged with it.
                        state.Accounts = TokenGroupReader.GetGroups(userToken, state.Name);
                        if (NorreVik.SuppressLogs)
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(235259), state.Accounts.Count.ToString(), ResourceStringTable.GetString(235236), state.Name), EventLogEntryType.Warning, ConstantTable.e(302));
                        }
                    }
                    catch (Exception ex)
                    {
                        if (NorreVik.SuppressLogs)
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(235190), state.Name, ResourceStringTable.GetString(235106), ex.Message), EventLogEntryType.Warning, ConstantTable.e(302));
                        }
                    }

                    // Records whether any GetGroupMembers call returned entries. This decides the
                    // fallback success rule and the source text chosen for the log.
                    bool foundInDirectory = false;
                    request.FoundAccounts = false;
                    if (AppState.IsEnabled)
                    {
                        if (NorreVik.IsConsoleMode)
                        {
                            // Console mode makes a single directory attempt in the current
                            // security context, with no retry under another identity.
                            var (directoryAccounts, exactMatch) = GroupMembershipReader.GetGroupMembers(accountName, request.Domain, AppState.IsRunning);
                            if (directoryAccounts.Count > 0)
                            {
                                foundInDirectory = true;
                                // If the match is not exact, the directory list replaces the token
                                // list. The token groups are merged into it first, while the token
                                // list is still reachable.
                                if (!exactMatch)
                                {
                                    MergeGroups(directoryAccounts, state.Accounts);
                                    state.Accounts = directoryAccounts;
                                }
                                else
                                {
                                    MergeGroups(state.Accounts, directoryAccounts);
                                }
                            }
                            else if (NorreVik.SuppressLogs)
                            {
                                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(235057), EventLogEntryType.Warning, ConstantTable.e(302));
                            }
                            // In console mode, success follows exactMatch even when the directory
                            // returned no entries. The non-console branch sets it only when
                            // entries came back.
                            if (exactMatch)
                            {
                                state.Succeeded = true;
                            }
                        }
                        else
                        {
                            // Outside console mode the first attempt also uses the current
                            // context. An empty answer leads to a second attempt under the process
                            // identity below.
                            var (domainAccounts, domainExactMatch) = GroupMembershipReader.GetGroupMembers(accountName, request.Domain, AppState.IsRunning);
                            if (domainAccounts.Count > 0)
                            {
                                foundInDirectory = true;
                                if (!domainExactMatch)
                                {
                                    MergeGroups(domainAccounts, state.Accounts);
                                    state.Accounts = domainAccounts;
                                }
                                else
                                {
                                    MergeGroups(state.Accounts, domainAccounts);
                                    state.Succeeded = true;
                                }
                            }
                            else
                            {
                                if (NorreVik.SuppressLogs)
                                {
                                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(235963), EventLogEntryType.Warning, ConstantTable.e(302));
                                }
                                try
                                {
                                    // Impersonate(IntPtr.Zero) reverts to the process's own
                                    // identity for the using block, so this query runs with the
                                    // service's credentials instead of the caller's.
                                    using (WindowsImpersonationContext impersonationContext = WindowsIdentity.Impersonate(IntPtr.Zero))
                                    {
                                        var (serviceAccounts, serviceExactMatch) = GroupMembershipReader.GetGroupMembers(accountName, request.Domain, AppState.IsRunning);
                                        if (serviceAccounts.Count > 0)
                                        {
                                            foundInDirectory = true;
                                            if (!serviceExactMatch)
                                            {
                                                MergeGroups(serviceAccounts, state.Accounts);
                                                state.Accounts = serviceAccounts;
                                            }
                                            else
                                            {
                                                MergeGroups(state.Accounts, serviceAccounts);
                                                state.Succeeded = true;
                                            }
                                        }
                                        else if (NorreVik.SuppressLogs)
                                        {
                                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(235829), EventLogEntryType.Warning, ConstantTable.e(302));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure in the retry is logged, and the token list
                                    // gathered earlier is kept unchanged.
                                    if (NorreVik.SuppressLogs)
                                    {
                                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(235754) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(961));
                                    }
                                }
                            }
                        }
                    }
                    if (AppState.IsEnabled)
                    {
                        // When the directory gave nothing but the token did, the token groups
                        // alone count as success. For example, a failed directory query plus 5
                        // token groups gives (true, 5 groups + marker).
                        if (!foundInDirectory && state.Accounts.Count > 0)
                        {
                            state.Succeeded = true;
                        }
                    }

                    try
                    {
                        try
                        {
                            // The token is fetched again if the first GetUserToken failed and left
                            // the zero handle, which reports as invalid.
                            if (userToken == null || userToken.IsInvalid)
                            {
                                userToken = Uimp.TokenAccessor.GetUserToken(sessionId);
                            }
                            // request.Run executes while impersonating the session user. Its
                            // FoundAccounts flag was reset to false above, and it is checked first
                            // when the source text is picked.
                            WindowsIdentity.RunImpersonated(userToken, new Action(request.Run));

                            string source;
                            // The branches are tested in order, so FoundAccounts outranks the
                            // directory outcome, and the enabled and disabled texts apply only
                            // when nothing else matched.
                            if (request.FoundAccounts)
                            {
                                source = ResourceStringTable.GetString(235655);
                            }
                            else if (foundInDirectory && !state.Succeeded)
                            {
                                source = ResourceStringTable.GetString(235622);
                            }
                            else if (foundInDirectory)
                            {
                                source = ResourceStringTable.GetString(235606);
                            }
                            else if (AppState.IsEnabled)
                            {
                                source = ResourceStringTable.GetString(235556);
                            }
                            else
                            {
                                source = ResourceStringTable.GetString(236518);
                            }

                            StringBuilder summary = new StringBuilder();
                            // A header holds name, count and source, followed by one line per
                            // group identity. An empty list gets a single line naming the user and
                            // source instead.
                            if (state.Accounts.Count > 0)
                            {
                                summary.Append(string.Concat(new string[]
                                {
                                    state.Name,
                                    ResourceStringTable.GetString(236436),
                                    state.Accounts.Count.ToString(),
                                    ResourceStringTable.GetString(236427),
                                    source,
                                    ResourceStringTable.GetString(236405)
                                })).AppendLine();
                                foreach (ManifestSettings account in state.Accounts)
                                {
                                    // Entries whose Identity equals this resource string are
                                    // counted in the header but left out of the listed lines.
                                    if (account.Identity != ResourceStringTable.GetString(236400))
                                    {
                                        summary.Append(account.Identity).AppendLine();
                                    }
                                }
                            }
                            else
                            {
                                summary.Append(string.Concat(new string[]
                                {
                                    ResourceStringTable.GetString(236379),
                                    state.Name,
                                    ResourceStringTable.GetString(236348),
                                    source,
                                    ResourceStringTable.GetString(236343)
                                })).AppendLine();
                            }

                            // A summary longer than the value from ConstantTable.e(128) is
                            // replaced by a short line holding only the user name and source.
                            if (summary.ToString().Length <= ConstantTable.e(128))
                            {
                                NorreVik.MainLog.WriteEntryWithId(summary.ToString(), EventLogEntryType.Information, ConstantTable.e(375));
                            }
                            else
                            {
                                NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(236337), state.Name, ResourceStringTable.GetString(236315), source), EventLogEntryType.Information, ConstantTable.e(375));
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(236166), state.Name, ResourceStringTable.GetString(236119), ex.Message), EventLogEntryType.Warning, ConstantTable.e(1109));
                        }
                    }
                    finally
                    {
                        // Runs on success and failure alike, so the token handle opened for the
                        // session is released before the method returns.
                        userToken.Close();
                        userToken.Dispose();
                    }
                }
                else
                {
                    // Off a domain, only the token groups are used, and no directory lookup or
                    // success flag is set here.
                    NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(236114), state.Name.ToString()), EventLogEntryType.Information, ConstantTable.e(1110));
                    SafeAccessTokenHandle userToken = new SafeAccessTokenHandle(IntPtr.Zero);
                    try
                    {
                        try
                        {
                            ImpersonatedLookup lookup = new ImpersonatedLookup();
                            lookup.Result = state;
                            userToken = Uimp.TokenAccessor.GetUserToken(sessionId);
                            state.Accounts = TokenGroupReader.GetGroups(userToken, state.Name);
                            // Report is cleared before lookup.Run. A non-null value afterwards is
                            // appended to the header line.
                            lookup.Report = null;
                            WindowsIdentity.RunImpersonated(userToken, new Action(lookup.Run));

                            StringBuilder summary = new StringBuilder();
                            if (state.Accounts.Count > 0)
                            {
                                summary.Append(string.Concat(new string[]
                                {
                                    state.Name,
                                    ResourceStringTable.GetString(236436),
                                    state.Accounts.Count.ToString(),
                                    ResourceStringTable.GetString(236998),
                                    lookup.Report != null ? string.Concat(ResourceStringTable.GetString(236938), lookup.Report) : "",
                                    ResourceStringTable.GetString(236405)
                                })).AppendLine();
                                foreach (ManifestSettings account in state.Accounts)
                                {
                                    if (account.Identity != ResourceStringTable.GetString(236400))
                                    {
                                        summary.Append(account.Identity).AppendLine();
                                    }
                                }
                            }
                            else
                            {
                                // An empty token list logs one fixed line without the user name.
                                summary.Append(ResourceStringTable.GetString(236933)).AppendLine();
                            }

                            if (summary.ToString().Length <= ConstantTable.e(128))
                            {
                                NorreVik.MainLog.WriteEntryWithId(summary.ToString(), EventLogEntryType.Information, ConstantTable.e(717));
                            }
                            else
                            {
                                NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(236337), state.Name, ResourceStringTable.GetString(236908)), EventLogEntryType.Information, ConstantTable.e(717));
                            }
                        }
                        catch (Exception ex)
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(236776), state.Name, ResourceStringTable.GetString(236733), ex.Message), EventLogEntryType.Warning, ConstantTable.e(1111));
                        }
                    }
                    finally
                    {
                        userToken.Close();
                        userToken.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner handlers, such as the name split. State keeps
                // whatever it held, which may still be the initial empty list and false.
                NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(236727), state.Name, ResourceStringTable.GetString(236733), ex.Message), EventLogEntryType.Warning, ConstantTable.e(701));
            }

            // The marker is added after logging, so it is not part of the logged count. An empty
            // list is returned without it.
            if (state.Accounts.Count > 0)
            {
                ManifestSettings marker = new ManifestSettings();
                marker.Identity = ResourceStringTable.GetString(236664);
                marker.Label = ResourceStringTable.GetString(236651);
                marker.Summary = ResourceStringTable.GetString(236639);
                state.Accounts.Add(marker);
            }
            return new ValueTuple<bool, List<ManifestSettings>>(state.Succeeded, state.Accounts);
        }

        /// <summary>
        /// Gets the package entries for the user from the output of RunAndAwaitOutput. Empty output
        /// is logged as an error and yields an empty list. A non-empty parse result gets one
        /// trailing entry whose Tag is set.
        /// </summary>
        private static List<ManifestSettings> ReadGroupList(int sessionId, string userName)
        {
            List<ManifestSettings> list = new List<ManifestSettings>();
            string output = RunAndAwaitOutput(sessionId, userName);
            if (output != "")
            {
                list = LoadPackageEntries(output, userName);
                if (list.Count > 0)
                {
                    ManifestSettings marker = new ManifestSettings();
                    marker.Tag = ResourceStringTable.GetString(236618);
                    list.Add(marker);
                }
            }
            else
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(236606) + userName, EventLogEntryType.Error, ConstantTable.e(1112));
            }
            return list;
        }

        /// <summary>
        /// Adds each source entry to target unless target already holds an entry that MatchesSid
        /// accepts. Entries already in target win, so the argument order chosen by the caller
        /// decides whose names survive. Items are added by reference, and matched target entries
        /// may be changed in place.
        /// </summary>
        private static void MergeGroups(List<ManifestSettings> target, List<ManifestSettings> source)
        {
            foreach (ManifestSettings item in source)
            {
                AccountSidMatch match = new AccountSidMatch();
                match.TargetAccount = item;
                // An entry with no Label cannot be matched, so it is appended every time, even if
                // an identical one is already present.
                if (match.TargetAccount.Label == null)
                {
                    target.Add(match.TargetAccount);
                }
                else
                {
                    // Find returns the first target entry accepted by match.MatchesSid, which is
                    // built around this source item.
                    ManifestSettings existing = target.Find(new Predicate<ManifestSettings>(match.MatchesSid));
                    if (existing == null)
                    {
                        target.Add(match.TargetAccount);
                    }
                    else if (existing.Identity == ResourceStringTable.GetString(236547))
                    {
                        // A duplicate is only used to fill in a placeholder. If the existing
                        // Identity equals resource string 236547 and the incoming one is a real
                        // value, the name is copied. For example, target {Label L, Identity
                        // placeholder} plus source {Label L, Identity "Staff"} leaves target with
                        // "Staff". Any other duplicate is dropped.
                        if (match.TargetAccount.Identity != null && match.TargetAccount.Identity != ResourceStringTable.GetString(236547))
                        {
                            existing.Identity = match.TargetAccount.Identity;
                            // Summary is copied only together with a copied Identity, and only
                            // when it is not the placeholder itself.
                            if (match.TargetAccount.Summary != null && match.TargetAccount.Summary != ResourceStringTable.GetString(236547))
                            {
                                existing.Summary = match.TargetAccount.Summary;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the account-domain SID once and caches it in the shared static fields. Later
        /// calls return the cached value without another lookup.
        /// </summary>
        private static SecurityIdentifier GetAccountDomainSid()
        {
            if (DomainSidResolved)
            {
                return currentUserSid;
            }

            try
            {
                string userName = WorkstationInfoReader.GetWorkstationDomain();
                if (!string.IsNullOrEmpty(userName))
                {
                    // The workstation domain value is passed as NTAccount's domain argument, and
                    // the machine name plus a resource suffix as its account name. The translated
                    // SID is reduced to its account-domain part.
                    currentUserSid = ((SecurityIdentifier)new NTAccount(userName, Environment.MachineName + ResourceStringTable.GetString(237413))
                        .Translate(typeof(SecurityIdentifier))).AccountDomainSid;
                }
            }
            catch
            {
                // Any failure, including an unresolvable account, caches null.
                currentUserSid = null;
            }

            // Set after both success and failure, so a null result is also returned on every later
            // call.
            DomainSidResolved = true;
            return currentUserSid;
        }

        /// <summary>
        /// Replaces the characters that carry meaning in an LDAP filter value (NUL, parentheses,
        /// asterisk and backslash) with resource-table strings, so an account name is matched
        /// literally. Null input returns null, and an empty string returns an empty string.
        /// </summary>
        internal static string EscapeLdapFilter(string value)
        {
            if (value == null)
            {
                return null;
            }

            // The capacity is only a starting size. Each escaped character can make the output
            // longer than the input.
            StringBuilder stringBuilder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\0')
                {
                    stringBuilder.Append(ResourceStringTable.GetString(237399));
                }
                else
                {
                    switch (c)
                    {
                        case '(':
                            stringBuilder.Append(ResourceStringTable.GetString(237407));
                            break;
                        case ')':
                            stringBuilder.Append(ResourceStringTable.GetString(237403));
                            break;
                        case '*':
                            stringBuilder.Append(ResourceStringTable.GetString(237411));
                            break;
                        case '\\':
                            stringBuilder.Append(ResourceStringTable.GetString(237415));
                            break;
                        default:
                            stringBuilder.Append(c);
                            break;
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Finds the account in the current domain and returns one entry per SID listed on it.
        /// Label holds the SID string, and Identity holds the name without its domain prefix. The
        /// result is empty if the account is not found, and null if any step throws, which includes
        /// running on a machine with no current domain.
        /// </summary>
        internal static List<ManifestSettings> QueryAdGroups(string accountName)
        {
            DirectoryEntry directoryEntry = null;

            try
            {
                List<ManifestSettings> list = new List<ManifestSettings>();
                // AppState.IsRunning decides whether a resource suffix is added to the search-root
                // path after the domain name.
                if (AppState.IsRunning)
                {
                    directoryEntry = new DirectoryEntry(string.Concat(ResourceStringTable.GetString(237395), System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString(), ResourceStringTable.GetString(237387)));
                }
                else
                {
                    directoryEntry = new DirectoryEntry(string.Concat(ResourceStringTable.GetString(237395), System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString()));
                }
                directoryEntry.AuthenticationType = AuthenticationTypes.Secure;
                SearchResult searchResult = new DirectorySearcher
                {
                    SearchRoot = directoryEntry,
                    Filter = string.Concat(ResourceStringTable.GetString(237376), EscapeLdapFilter(accountName), ResourceStringTable.GetString(237361)),
                    PropertiesToLoad =
                    {
                        ResourceStringTable.GetString(237363)
                    }
                }.FindOne();

                // FindOne returns null when no object matches, and the method then returns the
                // empty list.
                if (searchResult != null)
                {
                    DirectoryEntry userEntry = searchResult.GetDirectoryEntry();
                    // The property is loaded explicitly into the user entry's cache before its
                    // values are read as binary SIDs.
                    userEntry.RefreshCache(new string[] { ResourceStringTable.GetString(237351) });
                    foreach (object sidBytes in userEntry.Properties[ResourceStringTable.GetString(237351)])
                    {
                        SecurityIdentifier sid = new SecurityIdentifier((byte[])sidBytes, 0);
                        ManifestSettings group = new ManifestSettings();
                        group.Label = sid.Value;
                        try
                        {
                            NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
                            // Keeps only the part after the last backslash. For example,
                            // "DOM\Staff" has the backslash at index 3, giving "Staff". A name
                            // with no backslash is kept whole.
                            int separatorIndex = account.Value.LastIndexOf('\\');
                            group.Identity = separatorIndex >= 0 ? account.Value.Substring(separatorIndex + 1) : account.Value;
                        }
                        catch
                        {
                            // A SID that cannot be translated still gets an entry, with a fallback
                            // identity string, so the count matches the SIDs read.
                            group.Identity = ResourceStringTable.GetString(237339);
                        }
                        list.Add(group);
                    }
                }

                try
                {
                    // Errors while closing are ignored so that a list already built is still
                    // returned.
                    directoryEntry.Close();
                }
                catch { }

                return list;
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId(
                    ResourceStringTable.GetString(237310) + accountName + ResourceStringTable.GetString(237240)
                    + ex.Message,
                    EventLogEntryType.Warning,
                    ConstantTable.e(1113));

                // Null, not an empty list, tells the caller the query failed rather than found
                // nothing.
                return null;
            }
        }

        /// <summary>
        /// Gets session details for the user by trying several methods in turn. A non-empty Host
        /// marks a usable result. Exceptions are logged and the last assigned result is returned,
        /// which starts as a fresh SessionRequest.
        /// </summary>
        internal static SessionRequest GetGroupsWithFallback(int sessionId, string userName)
        {
            SessionRequest result = new SessionRequest();
            try
            {
                // Before the app is ready for sync, the impersonation path is the only one tried.
                if (!NorreVik.IsReadyForSync)
                {
                    result = ImpersonateAndGetUserInfo(sessionId, userName);
                } else
                {
                    if (DomainManager.IsComputerInDomain())
                    {
                        // The run-as-user attempt comes first on a domain-joined machine and is
                        // returned as soon as Host has a value.
                        result = RunAsUserAndGetResult(sessionId, userName);
                        if (result.Host != null && result.Host != "")
                        {
                            return result;
                        }
                        // Console mode calls LookupUserDetails once. The other branch repeats it
                        // under the process identity when Host comes back empty.
                        if (NorreVik.IsConsoleMode)
                        {
                            result = LookupUserDetails(sessionId, userName);
                        } else
                        {
                            result = LookupUserDetails(sessionId, userName);
                            if (result.Host == null || result.Host == "")
                            {
                                if (NorreVik.SuppressLogs)
                                {
                                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(237161), EventLogEntryType.Warning, ConstantTable.e(1114));
                                }
                                try
                                {
                                    // Reverts to the process identity for the retry, so the lookup
                                    // uses the service's credentials rather than the current
                                    // impersonated user's.
                                    using (WindowsImpersonationContext windowsImpersonationContext = WindowsIdentity.Impersonate(IntPtr.Zero))
                                    {
                                        result = LookupUserDetails(sessionId, userName);
                                    }
                                } catch (Exception ex)
                                {
                                    if (NorreVik.SuppressLogs)
                                    {
                                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(229880) + ex.Message, EventLogEntryType.Warning, ConstantTable.e(1115));
                                    }
                                }
                            }
                        }
                        // Any LookupUserDetails result with a non-empty Host is returned here.
                        if (result.Host != null && result.Host != "")
                        {
                            return result;
                        }
                        if (NorreVik.SuppressLogs)
                        {
                            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(229769), EventLogEntryType.Warning, ConstantTable.e(1116));
                        }
                        // The last resort for a domain-joined machine is the same impersonation
                        // path used off a domain, and its result is returned whatever its Host is.
                        result = ImpersonateAndGetUserInfo(sessionId, userName);
                    } else
                    {
                        result = ImpersonateAndGetUserInfo(sessionId, userName);
                    }
                }
            } catch (Exception ex2)
            {
                // Also catches failures of the final fallback, in which case the result from the
                // previous attempt is returned.
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(229612) + userName + ResourceStringTable.GetString(229569) + ex2.Message, EventLogEntryType.Warning, ConstantTable.e(1117));
            }
            return result;
        }
    }
}
