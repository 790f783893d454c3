/*
 * Checks whether storage can be reached. A file share is tried through a logon session built from
 * a combined credential string, and blob storage through a certificate or SAS probe. Each path
 * reports through AccessResult. Going by the factory bodies, a reachable target gives Succeeded
 * true with a null Message, and any problem gives Succeeded false with an explanatory Message.
 */
using System;
using System.Security;
using NorreVik.Nimp;

namespace NorreVik.Authentication
{
    internal static class StorageAccessResolver
    {
        public struct AccessResult
        {
            public bool Succeeded;
            public string Message;

            public static AccessResult Failure()
            {
                return new AccessResult { Succeeded = true, Message = null };
            }

            public static AccessResult Success(string message)
            {
                return new AccessResult { Succeeded = false, Message = message };
            }
        }

        /// <summary>
        /// Validates inputs in order and returns at the first problem: empty credentials, empty
        /// share path, no separator, then an account in neither recognised form.
        /// </summary>
        public static AccessResult ResolveFileShareAccess(string credentials, string sharePath)
        {
            string userName = null;
            string domainName = null;
            if (string.IsNullOrEmpty(credentials)) return AccessResult.Success(ResourceStringTable.GetString(174013));
            if (string.IsNullOrEmpty(sharePath)) return AccessResult.Success(ResourceStringTable.GetString(173941));

            // Only the first separator splits the string, so the password may contain the
            // separator. For example, account, separator, "p", separator, "q" gives the password
            // "p", separator, "q".
            int separatorIndex = credentials.IndexOf((char)ConstantTable.e(632));
            if (separatorIndex < 0)
            {
                return AccessResult.Success(ResourceStringTable.GetString(173888));
            }

            string account = credentials.Substring(0, separatorIndex);
            string password = credentials.Substring(separatorIndex + 1);

            // This marker is tested first, so an account containing both markers is used whole,
            // with an empty domain.
            if (account.Contains(ResourceStringTable.GetString(173828)))
            {
                userName = account;
                domainName = "";
            }
            else if (account.Contains(ResourceStringTable.GetString(173830)))
            {
                // Text before the first marker becomes the domain and the next piece becomes the
                // user. Any further pieces are ignored.
                string[] parts = account.Split(new string[] { ResourceStringTable.GetString(173830) }, StringSplitOptions.None);
                domainName = parts[0];
                userName = parts[1];
            }
            else
            {
                return AccessResult.Success(ResourceStringTable.GetString(173824));
            }

            // The password is copied character by character into a read-only SecureString, which
            // is disposed when this block exits.
            using (var securePassword = new SecureString())
            {
                foreach (var item in password)
                {
                    securePassword.AppendChar(item);
                }
                securePassword.MakeReadOnly();

                try
                {
                    using (var session = LogonSession.Create(domainName, userName, securePassword, LogonType.NewCredentials))
                    {
                        // Runs inside the session's using block, before the session is disposed.
                        // Directory.Exists returns false rather than throwing when the path cannot
                        // be reached.
                        if (System.IO.Directory.Exists(sharePath))
                        {
                            return AccessResult.Failure();
                        }

                        return AccessResult.Success(ResourceStringTable.GetString(173754) + sharePath + ResourceStringTable.GetString(173714) + account + ResourceStringTable.GetString(174475));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from creating the session or checking the path becomes a
                    // result naming the account.
                    return AccessResult.Success(ResourceStringTable.GetString(174300) + account + ResourceStringTable.GetString(174262) + ex.Message);
                }
            }
        }

        public static AccessResult ProbeCertificateAccess(
            string clientId,
            string tenantId,
            string certificateBase64,
            string certificateObjectId,
            string storageAccountName)
        {
            string failureReason;
            // tenantId is passed before clientId, the reverse of this method's parameter order.
            if (ValnoTix.Storage.AzureBlobProbe.TryProbeCertificate(
                tenantId, clientId, certificateBase64, storageAccountName, certificateObjectId,
                out failureReason))
            {
                return AccessResult.Failure();
            }

            return AccessResult.Success(failureReason);
        }

        public static AccessResult ProbeSasAccess(string sasUrl, string containerName, string storageAccountName)
        {
            string failureReason;
            // The arguments go as account, container, then SAS URL, which is the reverse of this
            // method's parameter order.
            if (ValnoTix.Storage.AzureBlobProbe.TryProbeSas(
                storageAccountName, containerName, sasUrl, out failureReason))
            {
                return AccessResult.Failure();
            }

            return AccessResult.Success(failureReason);
        }
    }
}
