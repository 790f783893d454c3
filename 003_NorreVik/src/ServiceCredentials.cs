/*
 * Keeps service account credentials in process-wide static fields and turns a stored string of
 * account, separator and secret into UserName, Domain and a read-only SecurePassword.
 * ApplyStoredCredentials takes the plain Password or decrypts EncryptedPassword, parses the
 * result, checks launcher share access, then drops Password. Errors are logged and returned as
 * false, except a failure while filling the SecureString.
 */
using System.Diagnostics;
using System.Security;
using NorreVik.Authentication;
using ValnoTix.Storage.Security;

namespace NorreVik
{
    internal static class ServiceCredentials
    {
        internal static string EncryptedPassword;
        internal static string Password;
        internal static string UserName;
        internal static string Domain;
        /// <summary>
        /// Starts as an empty instance so readers never see null; each successful parse replaces it
        /// and disposes the old one.
        /// </summary>
        internal static SecureString SecurePassword = new SecureString();

        internal static void ApplyStoredCredentials()
        {
            NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(65006), EventLogEntryType.Information, 2);
            string plain = Password;
            if (string.IsNullOrEmpty(plain) && !string.IsNullOrEmpty(EncryptedPassword))
            {
                try
                {
                    plain = TokenCipher.DecryptBase64Payload(EncryptedPassword);
                }
                catch
                {
                    // A decryption failure is the only case here that blocks startup; empty
                    // credentials below are only logged.
                    NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(64777), EventLogEntryType.Error, ConstantTable.e(326));
                    NorreVik.IsStartupBlocked = true;
                    return;
                }
            }
            if (string.IsNullOrEmpty(plain))
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(64618), EventLogEntryType.Error, ConstantTable.e(686));
                return;
            }
            // ParseCredentials logs its own errors; on failure Password is left as it was.
            if (!ParseCredentials(plain)) return;
            // The launcher share is checked once with these credentials; a failure is only logged.
            ServiceBootstrap2.ReportAccess(() => StorageAccessResolver.ResolveFileShareAccess(plain, NorreVik.LauncherPath));
            if (NorreVik.SuppressLogs)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(58699) + UserName + ResourceStringTable.GetString(79481) + Domain, EventLogEntryType.Warning, ConstantTable.e(687));
            }
            // Cleared only after a successful parse, so a later call has to decrypt
            // EncryptedPassword again.
            Password = null;
        }

        internal static bool TryParseCredentials(string credentials)
        {
            // Guards the empty and null case, since ParseCredentials calls IndexOf on its argument
            // directly.
            if (string.IsNullOrEmpty(credentials))
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(79445), EventLogEntryType.Error, ConstantTable.e(688));
                return false;
            }
            return ParseCredentials(credentials);
        }

        private static bool ParseCredentials(string credentials)
        {
            // Only the first separator splits, so any later separator stays part of the secret.
            int separator = credentials.IndexOf((char)ConstantTable.e(632));
            if (separator < 0)
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(80285), EventLogEntryType.Error, ConstantTable.e(689));
                return false;
            }
            string account = credentials.Substring(0, separator);
            string secret = credentials.Substring(separator + 1);
            // The two account forms are tried in order, so an account containing both markers
            // takes this branch with an empty Domain.
            if (account.Contains(ResourceStringTable.GetString(80052)))
            {
                UserName = account;
                Domain = "";
            }
            else if (account.Contains(ResourceStringTable.GetString(80054)))
            {
                string[] parts = account.Split(new[] { ResourceStringTable.GetString(80054) }, System.StringSplitOptions.None);
                Domain = parts[0];
                UserName = parts[1];
            }
            else
            {
                NorreVik.MainLog.WriteEntryWithId(ResourceStringTable.GetString(81395), EventLogEntryType.Error, ConstantTable.e(689));
                return false;
            }

            // Built in a fresh instance so a failure leaves the current SecurePassword untouched;
            // the partial copy is disposed and the exception rethrown.
            var secure = new SecureString();
            try
            {
                foreach (char c in secret)
                {
                    secure.AppendChar(c);
                }
                secure.MakeReadOnly();
            }
            catch
            {
                secure.Dispose();
                throw;
            }
            // Swapped before disposal so SecurePassword never refers to a disposed instance; a
            // disposal error is ignored because the new value is already in place.
            SecureString previous = SecurePassword;
            SecurePassword = secure;
            if (previous != null)
            {
                try
                {
                    previous.Dispose();
                }
                catch
                {
                }
            }
            return true;
        }
    }
}
