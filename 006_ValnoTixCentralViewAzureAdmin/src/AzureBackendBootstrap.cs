using System;
using Azure;
using Azure.Core;
using ValnoTix.Storage;
using ValnoTix.Storage.Security;

namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Centralized bootstrap for the Azure backend. When the storage mode
    /// is Azure and a storage account is given, configures
    /// AzureStorageConfig so downstream Azure storage clients use a
    /// token credential. Other storage modes are left untouched.
    /// </summary>
    public static class AzureBackendBootstrap
    {
        /// <summary>
        /// Initialize returns one of these values and never throws, so callers branch on it.
        /// </summary>
        public enum Result
        {
            /// <summary>No Azure backend configured; nothing done.</summary>
            NotApplicable,
            /// <summary>Azure backend recognized; credential source wired up.</summary>
            Ready,
            /// <summary>Storage mode is Azure but required settings are missing.</summary>
            Misconfigured,
            /// <summary>Could not set up a TokenCredential.</summary>
            CredentialFailed
        }

        /// <summary>
        /// Errors are returned in <paramref name="errorMessage"/> so the
        /// caller can log them; the bootstrap itself doesn't touch the log.
        /// </summary>
        public static Result Initialize(string storageMode, string storageAccount, IStorageTokenSource tokenSource, out string errorMessage)
        {
            errorMessage = null;

            // The mode match ignores case, so "azure" and "AZURE" both count. Any other value,
            // including null, returns without changing AzureStorageConfig.
            if (!string.Equals(storageMode, AzureConfigBlob.ModeAzure, StringComparison.OrdinalIgnoreCase))
                return Result.NotApplicable;

            // A missing account is reported as Misconfigured rather than CredentialFailed. No
            // credential is configured in that case.
            if (string.IsNullOrEmpty(storageAccount))
            {
                errorMessage = "storage-mode is Azure but TextBox2 (storage-account) is empty.";
                return Result.Misconfigured;
            }

            // This is checked before the try block so a null source gets its own message instead
            // of failing inside the wrapper.
            if (tokenSource == null)
            {
                errorMessage = "Azure backend configured but tokenSource was null.";
                return Result.CredentialFailed;
            }

            // A failure here leaves the result as CredentialFailed and puts only the exception
            // message in errorMessage.
            try
            {
                // Wrap the token source in a TokenCredential so downstream
                // Azure storage clients pick up the same credential.
                AzureStorageConfig.ConfigureTokenCredential(new TokenSourceCredential(tokenSource));
                return Result.Ready;
            }
            catch (System.Exception ex)
            {
                errorMessage = "Credential acquisition failed: " + ex.Message;
                return Result.CredentialFailed;
            }
        }
    }
}
