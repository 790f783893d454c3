/*
 * Collects a user's security groups as ManifestSettings items, keyed by the SID string in Label,
 * plus a flag marking the list as incomplete. Two passes run in order. The first reads
 * authorization groups through an AccountManagement context. The second finds the user by an LDAP
 * search and reads binary SIDs from one attribute, adding only SIDs the first pass missed, under a
 * placeholder name. Neither pass throws out of the method. The flag is set only when a pass fails
 * after groups were already collected.
 */
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Security.Principal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace NorreVik
{
    internal class GroupMembershipReader
    {
        public GroupMembershipReader()
        {
        }

        /// <summary>
        /// server is passed to OpenContext as the domain, and useSsl affects only the second pass.
        /// Example: the first pass throws with nothing collected and is logged with failed still
        /// false; the second pass then adds three SIDs, so the result is three items with failed
        /// false.
        /// </summary>
        public static ValueTuple<List<ManifestSettings>, bool> GetGroupMembers(string userName, string server, bool useSsl)
        {
            DirectoryEntry userEntry = null;
            List<ManifestSettings> groups = new List<ManifestSettings>();
            bool failed = false;
            try
            {
                // If no user matches, FindByIdentity returns null and the dereference below throws
                // into the catch that follows.
                PrincipalContext context = DirectoryContextProvider.OpenContext(ResourceStringTable.GetString(16024), server, false);
                try
                {
                    // The per-group try covers only the loop body. An error raised while moving to
                    // the next group ends the loop and goes to the handler below, keeping the
                    // groups already added.
                    foreach (Principal group in UserPrincipal.FindByIdentity(context, userName).GetAuthorizationGroups())
                    {
                        try
                        {
                            string sid = group.Sid.ToString();
                            // The SID string is the key that removes duplicates, so a group
                            // reached more than once is stored once.
                            if (!groups.Exists(item => item.Label == sid))
                            {
                                groups.Add(new ManifestSettings
                                {
                                    Identity = group.Name,
                                    Label = group.Sid.ToString(),
                                    Summary = group.Context.Name + ResourceStringTable.GetString(47457) + group.Name
                                });
                            }
                        }
                        catch (NoMatchingPrincipalException)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // With nothing collected, the failure is an information entry whose wording
                    // depends on IsConsoleMode, and failed stays false. With partial results,
                    // failed is set to mark the list as incomplete.
                    if (groups.Count == 0)
                    {
                        if (NorreVik.IsConsoleMode)
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(47391), userName, ResourceStringTable.GetString(49044), ex.Message), EventLogEntryType.Information, 304);
                        }
                        else
                        {
                            NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(47391), userName, ResourceStringTable.GetString(48779), ex.Message), EventLogEntryType.Information, 304);
                        }
                    }
                    else
                    {
                        NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(41257), userName, ResourceStringTable.GetString(41200), ex.Message, ResourceStringTable.GetString(41118)), EventLogEntryType.Information, 305);
                        failed = true;
                    }
                }
            }
            catch (Exception ex2)
            {
                // This catches errors outside the inner try. The second pass still runs
                // afterwards.
                NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(41057), ex2.Message), EventLogEntryType.Warning, 306);
            }

            try
            {
                using (DirectoryEntry root = new DirectoryEntry())
                {
                    // The SSL setting replaces Secure instead of being combined with it, so with
                    // useSsl the bind uses SecureSocketsLayer alone.
                    root.AuthenticationType = AuthenticationTypes.Secure;
                    if (useSsl)
                    {
                        root.AuthenticationType = AuthenticationTypes.SecureSocketsLayer;
                    }

                    using (DirectorySearcher searcher = new DirectorySearcher(root))
                    {
                        searcher.Filter = ResourceStringTable.GetString(40981) + AppAttachManager.EscapeLdapFilter(userName) + ResourceStringTable.GetString(40966);
                        // FindOne returns null when nothing matches, leaving the list as the first
                        // pass left it.
                        SearchResult result = searcher.FindOne();
                        if (result != null)
                        {
                            userEntry = result.GetDirectoryEntry();
                            // Naming the attribute in RefreshCache makes it be fetched from the
                            // server before Properties is read.
                            userEntry.RefreshCache(new string[] { ResourceStringTable.GetString(41940) });
                            foreach (byte[] sidBytes in userEntry.Properties[ResourceStringTable.GetString(41940)])
                            {
                                try
                                {
                                    // Each value is read as a binary SID starting at offset 0. A
                                    // malformed value throws, is skipped, and is logged only when
                                    // SuppressLogs is true.
                                    SecurityIdentifier sid = new SecurityIdentifier(sidBytes, 0);
                                    if (sid.Value != null && !groups.Exists(item => item.Label == sid.Value))
                                    {
                                        groups.Add(new ManifestSettings
                                        {
                                            Identity = ResourceStringTable.GetString(62144),
                                            Label = sid.Value,
                                            Summary = ResourceStringTable.GetString(62144)
                                        });
                                    }
                                }
                                catch (Exception ex3)
                                {
                                    if (NorreVik.SuppressLogs)
                                    {
                                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(62093) + ex3.Message, EventLogEntryType.Warning, 306);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex4)
            {
                // This follows the same rule as the first pass: an empty list leaves failed false
                // and is logged only in console mode or with SuppressLogs, while partial results
                // set failed.
                if (groups.Count == 0)
                {
                    if (NorreVik.IsConsoleMode)
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(61992) + ex4.Message + ResourceStringTable.GetString(62934), EventLogEntryType.Information, 304);
                    }
                    else if (NorreVik.SuppressLogs)
                    {
                        NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(62847) + ex4.Message, EventLogEntryType.Warning, 306);
                    }
                }
                else
                {
                    NorreVik.MainLog.WriteEntryWithId(string.Concat(ResourceStringTable.GetString(62641), userName, ResourceStringTable.GetString(62602), ex4.Message, ResourceStringTable.GetString(41118)), EventLogEntryType.Information, 305);
                    failed = true;
                }
            }

            // failed is true only if at least one pass failed after the list already held groups.
            return new ValueTuple<List<ManifestSettings>, bool>(groups, failed);
        }
    }
}
