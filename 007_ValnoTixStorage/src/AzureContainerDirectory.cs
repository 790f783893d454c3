namespace ValnoTix.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Azure.Storage.Blobs.Models;

    public static class AzureContainerDirectory
    {
        /// <summary>
        /// Any other mode reports false.
        /// </summary>
        public static bool CanListOrCreate =>
            AzureStorageConfig.Mode == AzureStorageConfig.AuthMode.TokenCredential
            || AzureStorageConfig.Mode == AzureStorageConfig.AuthMode.ClientCertificate;

        /// <summary>
        /// List every container in the storage account. Returns container names in
        /// alphabetical order (case-insensitive). Requires credentials with
        /// list-containers rights; throws if the underlying call fails.
        /// </summary>
        public static async Task<IReadOnlyList<string>> ListContainerNamesAsync(string accountName, CancellationToken cancellationToken = default)
        {
            // An empty name is rejected the same way as null.
            if (string.IsNullOrEmpty(accountName))
            {
                throw new ArgumentNullException(nameof(accountName));
            }
            if (!AzureStorageConfig.TryGetBlobServiceClient(accountName, out var client))
            {
                // Without a usable client this returns an empty list rather than throwing, so
                // callers see the same result as an account with no containers.
                return new List<string>(0);
            }

            var names = new List<string>();
            // Traits.None and States.None leave out metadata and deleted containers. All pages are
            // read before sorting.
            await foreach (var container in client.GetBlobContainersAsync(BlobContainerTraits.None, BlobContainerStates.None, cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                names.Add(container.Name);
            }

            // Ordinal case-insensitive order, so "app" sorts before "Logs".
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Create a container if it does not already exist. Succeeds silently when
        /// the container already exists. Returns true when the service reported
        /// "created" (no native container existed before this call), false when
        /// the container already existed.
        ///
        /// Throws when the operation cannot be performed (bad credentials, missing
        /// account, blob service unreachable, etc.) — the caller decides how to
        /// surface that to the user.
        /// </summary>
        public static async Task<bool> CreateContainerIfMissingAsync(string accountName, string containerName, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(containerName))
            {
                throw new ArgumentNullException(nameof(containerName));
            }
            if (!AzureStorageConfig.TryGetBlobServiceClient(accountName, out var client))
            {
                throw new InvalidOperationException($"Could not build a Blob Service client for storage account '{accountName}'. Check the credentials configured on this machine.");
            }

            var containerClient = client.GetBlobContainerClient(containerName);
            // New containers get no public access.
            var response = await containerClient.CreateIfNotExistsAsync(publicAccessType: PublicAccessType.None, metadata: null, encryptionScopeOptions: null, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The client library returns a null response when the container already exists, so
            // null maps to false. Only 201 Created counts as a new container.
            return response != null && response.GetRawResponse().Status == 201;
        }
    }
}
