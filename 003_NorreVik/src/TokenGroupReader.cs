using System;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace NorreVik
{
    internal static class TokenGroupReader
    {
        /// <summary>
        /// The groups of "DOMAIN\user" as GroupMembershipReader reads them, under the user's
        /// token. Only the list is handed back; the caller reads the failure flag from its own
        /// directory lookups.
        /// </summary>
        internal static List<ManifestSettings> GetGroups(SafeAccessTokenHandle token, string userName)
        {
            string[] separator = new string[] { ResourceStringTable.GetString(235257) };
            string[] parts = userName.Split(separator, StringSplitOptions.None);
            string account = parts.Length > 1 ? parts[1] : parts[0];
            string domain = parts.Length > 1 ? parts[0] : null;
            return WindowsIdentity.RunImpersonated(token, () => GroupMembershipReader.GetGroupMembers(account, domain, AppState.IsRunning).Item1);
        }
    }
}
