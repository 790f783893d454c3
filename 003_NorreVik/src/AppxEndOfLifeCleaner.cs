/*
 * Deletes a user's EndOfLife registry entry for one package family under the machine-wide Appx
 * store. ClearEndOfLifeForToken gets the user SID from an access token and passes it to
 * RemoveEndOfLifeEntry. Failures are logged as warning 1043 and never thrown, and a completed
 * removal is logged as 1044.
 */
using System;
using System.Diagnostics;


namespace NorreVik
{
    internal static class AppxEndOfLifeCleaner

    {
        private const string EndOfLifeKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\EndOfLife";

        internal static void ClearEndOfLifeForToken

            (

                Microsoft.Win32.SafeHandles.SafeAccessTokenHandle atk,

                string packageFamilyName,

                string reason)

        {
            try
            {
                // A null or invalid token or an empty family name returns without any log entry.
                if (atk == null || atk.IsInvalid || string.IsNullOrEmpty(packageFamilyName))
                    return;

                string userSid;
                using (var wi = new System.Security.Principal.WindowsIdentity(atk.DangerousGetHandle()))
                {
                    // User can be null, which leaves userSid null; RemoveEndOfLifeEntry then
                    // returns without doing anything.
                    userSid = wi.User?.Value;
                }
                RemoveEndOfLifeEntry(userSid,packageFamilyName,reason);
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId("ClearDFCS " + packageFamilyName + " reason " + reason + ": " + ex.Message, EventLogEntryType.Warning, 1043);
            }

        }

        internal static void RemoveEndOfLifeEntry

            (

                string sid,

                string packageFamilyName,

                string reason)

        {

            if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(packageFamilyName))

                return;

            try
            {
                // The 64-bit view makes a 32-bit process read the real hive rather than the
                // redirected WOW6432Node copy.
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    // The key opens writable because the delete runs on it; if the SID has no key,
                    // the method returns without the completion log.
                    using (var accountKey = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\EndOfLife\" + sid, true))
                    {
                        if (accountKey == null)
                            return;

                        // Checking that the key exists first means the completion entry is written
                        // only when there was something to delete.
                        using (var moNameKey = accountKey.OpenSubKey(packageFamilyName))
                        {
                            if (moNameKey == null) return;
                        }
                        accountKey.DeleteSubKeyTree(packageFamilyName, false);
                    }
                }
                NorreVik.ClientLog.WriteEntryWithId("DFCS remove " + packageFamilyName + " reason " + reason + " sid " + sid + " completed", EventLogEntryType.Information, 1044);

            }
            catch (Exception ex)
            {
                // Errors such as denied registry access end here, so the caller carries on.
                NorreVik.ClientLog.WriteEntryWithId("ClearDFCS " + packageFamilyName + " reason " + reason + " sid " + sid + ": " + ex.Message, EventLogEntryType.Warning, 1043);
            }
        }



    }
}
