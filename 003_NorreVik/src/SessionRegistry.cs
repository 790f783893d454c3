using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace NorreVik
{
    /// <summary>
    /// Tells whether a user, given by SID, belongs to one of Settings2.ExcludedGroups. The SID is
    /// turned into "DOMAIN\user" and the groups are read with GroupMembershipReader, the same
    /// directory lookup the logon path uses (Label = group SID, Identity = group name).
    /// </summary>
    internal static class SessionRegistry
    {
        internal static bool TryGetExcludedGroup(string host, out string group)
        {
            group = null;
            List<ExcludedGroup> excluded = Settings2.ExcludedGroups;
            if (string.IsNullOrEmpty(host) || excluded == null || excluded.Count == 0)
                return false;

            try
            {
                string userName = new SecurityIdentifier(host).Translate(typeof(NTAccount)).Value;
                string[] parts = userName.Split('\\');
                string account = parts.Length > 1 ? parts[1] : parts[0];
                string domain = parts.Length > 1 ? parts[0] : null;

                List<ManifestSettings> groups = GroupMembershipReader.GetGroupMembers(account, domain, AppState.IsRunning).Item1;
                foreach (ExcludedGroup candidate in excluded)
                {
                    if (candidate == null)
                        continue;

                    foreach (ManifestSettings member in groups)
                    {
                        // The SID decides when both sides have one; otherwise the name, with or
                        // without its domain part.
                        bool matches = !string.IsNullOrEmpty(candidate.GroupSID)
                            ? string.Equals(candidate.GroupSID, member.Label, StringComparison.OrdinalIgnoreCase)
                            : !string.IsNullOrEmpty(candidate.GroupName) &&
                              (string.Equals(candidate.GroupName, member.Identity, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(candidate.GroupName, member.Summary, StringComparison.OrdinalIgnoreCase));
                        if (matches)
                        {
                            group = string.IsNullOrEmpty(candidate.GroupName) ? candidate.GroupSID : candidate.GroupName;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorreVik.ErrorLog.WriteEntryWithId("Excluded group check failed for " + host + ": " + ex.Message, EventLogEntryType.Warning, ConstantTable.e(109));
            }

            return false;
        }
    }
}
