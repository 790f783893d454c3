/*
 * Creates a fixed set of starter JSON documents in Azure Blob Storage, but only where no blob of
 * that name exists yet. The two public entry points check their arguments and build a
 * BlobServiceClient for the account URL from AzureStorageConfig.OnlineStoragePath. One
 * authenticates with a shared account key and the other with an admin session's credential, and
 * both then hand off to one private loop. That loop walks the seed list, picks a container for
 * each blob name and uploads with an If-None-Match: * condition, so an existing document is not
 * replaced. It returns the names of the blobs it actually created, while EnumerateSeedTargets
 * lists the same container and blob pairs without any network call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValnoTix.Storage;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace ValnoTix.CentralView.AzureAdmin
{
    public sealed class ConfigBootstrapService
    {
        /// <summary>
        /// This is the shared-key entry point. An empty string is rejected just like null, each
        /// with an ArgumentNullException naming the parameter. All checks run before a client is
        /// built, so bad input causes no request.
        /// </summary>
        public async Task<IReadOnlyList<string>> SeedMissingAsync(
            string storageAccountName,
            string accountKey,
            string machineGroupsContainerName,
            string publishingContainerName,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(storageAccountName))
            {
                throw new ArgumentNullException(nameof(storageAccountName));
            }

            if (string.IsNullOrEmpty(accountKey))
            {
                throw new ArgumentNullException(nameof(accountKey));
            }

            if (string.IsNullOrEmpty(machineGroupsContainerName))
            {
                throw new ArgumentNullException(nameof(machineGroupsContainerName));
            }

            if (string.IsNullOrEmpty(publishingContainerName))
            {
                throw new ArgumentNullException(nameof(publishingContainerName));
            }

            BlobServiceClient client = new BlobServiceClient(
                new Uri(AzureStorageConfig.OnlineStoragePath(storageAccountName)),
                new StorageSharedKeyCredential(storageAccountName, accountKey));

            return await SeedMissingAsync(client, machineGroupsContainerName, publishingContainerName, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// This does the same work as the shared-key overload, but it authenticates with
        /// session.Credential, so it takes no account key. The session is checked before the
        /// strings.
        /// </summary>
        public async Task<IReadOnlyList<string>> SeedMissingWithAdminSessionAsync(
            AzureAdminSession session,
            string storageAccountName,
            string machineGroupsContainerName,
            string publishingContainerName,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (string.IsNullOrEmpty(storageAccountName))
            {
                throw new ArgumentNullException(nameof(storageAccountName));
            }

            if (string.IsNullOrEmpty(machineGroupsContainerName))
            {
                throw new ArgumentNullException(nameof(machineGroupsContainerName));
            }

            if (string.IsNullOrEmpty(publishingContainerName))
            {
                throw new ArgumentNullException(nameof(publishingContainerName));
            }

            BlobServiceClient client = new BlobServiceClient(
                new Uri(AzureStorageConfig.OnlineStoragePath(storageAccountName)),
                session.Credential);

            return await SeedMissingAsync(client, machineGroupsContainerName, publishingContainerName, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// No container is created here, only container clients, so each target container must
        /// already exist. If one is missing, its upload fails with an error other than 409 or 412,
        /// and the loop stops there.
        /// </summary>
        private static async Task<IReadOnlyList<string>> SeedMissingAsync(
            BlobServiceClient client,
            string machineGroupsContainerName,
            string publishingContainerName,
            CancellationToken cancellationToken)
        {
            // This holds blob names, not container names, in seed order. For example, if only the
            // first and last seeds were missing, the list holds just those two names.
            List<string> created = new List<string>();
            // Seeds are processed one at a time in the order EnumerateSeeds yields them. An
            // exception other than 409/412, or cancellation, ends the loop, so documents seeded before
            // it stay written but their names are not returned.
            foreach (KeyValuePair<string, string> seed in EnumerateSeeds())
            {
                BlobContainerClient container = client.GetBlobContainerClient(
                    ResolveContainerName(seed.Key, machineGroupsContainerName, publishingContainerName));
                bool wasCreated = await SeedBlobIfMissingAsync(
                    container,
                    seed.Key,
                    seed.Value,
                    cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                if (wasCreated)
                {
                    created.Add(seed.Key);
                }
            }

            return created;
        }

        /// <summary>
        /// Each pair is (container name, blob name), with the key now the container. In
        /// EnumerateSeeds the key is the blob name and the value is the JSON. The method is lazy,
        /// and the container names are not checked here, so null or empty values pass straight
        /// through.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> EnumerateSeedTargets(
            string machineGroupsContainerName,
            string publishingContainerName)
        {
            foreach (KeyValuePair<string, string> seed in EnumerateSeeds())
            {
                yield return new KeyValuePair<string, string>(
                    ResolveContainerName(seed.Key, machineGroupsContainerName, publishingContainerName),
                    seed.Key);
            }
        }

        private static string ResolveContainerName(
            string blobName,
            string machineGroupsContainerName,
            string publishingContainerName)
        {
            // The comparison ignores case, and only the machine-groups blob goes to the
            // machine-groups container. The other eight seeds go to the publishing container. If
            // both container names are the same, every seed lands in that one container.
            return string.Equals(blobName, BrasarenStorageConfig.MachineGroupsBlobName, StringComparison.OrdinalIgnoreCase)
                ? machineGroupsContainerName
                : publishingContainerName;
        }

        private static async Task<bool> SeedBlobIfMissingAsync(
            BlobContainerClient container,
            string blobName,
            string json,
            CancellationToken cancellationToken)
        {
            BlobClient blob = container.GetBlobClient(blobName);
            // The JSON is written as UTF-8 bytes with no byte-order mark. The using block disposes
            // the stream whether the upload succeeds or throws.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                // A 412, or a 409 BlobAlreadyExists, means the blob already existed when the upload
                // ran, so the existing document is left as it is and is not reported as created.
                try
                {
                    Response<BlobContentInfo> upload = await blob.UploadAsync(
                        stream,
                        new BlobUploadOptions
                        {
                            HttpHeaders = new BlobHttpHeaders
                            {
                                ContentType = "application/json"
                            },
                            Conditions = new BlobRequestConditions
                            {
                                IfNoneMatch = ETag.All
                            }
                        },
                        cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    // A successful conditional create answers 201, and any other success status is
                    // reported as not created.
                    return upload.GetRawResponse().Status == 201;
                }
                catch (RequestFailedException ex) when (ex.Status == 412 || (ex.Status == 409 && ex.ErrorCode == "BlobAlreadyExists"))
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Keys are blob names and values are the initial JSON bodies. This order sets both the
        /// processing order and the order of the list that SeedMissingAsync returns, with the
        /// machine-groups document first.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> EnumerateSeeds()
        {
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.MachineGroupsBlobName, BrasarenSeedData.EmptyMachineGroupsJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.BinaryRegistryBlobName, BrasarenSeedData.EmptyBinaryRegistryJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.ConfigMergeRegistryBlobName, BrasarenSeedData.EmptyConfigMergeRegistryJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.MachineRequestsBlobName, BrasarenSeedData.EmptyMachineRequestsJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.PendingDiscoveryBlobName, BrasarenSeedData.EmptyPendingDiscoveryJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.EventsBlobName, BrasarenSeedData.EmptyEventsJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.MachineGroupsDiscoveryConfigBlobName, BrasarenSeedData.EmptyMachineGroupsDiscoveryConfigJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.AgentSettingsBlobName, BrasarenSeedData.EmptyAgentSettingsJson);
            yield return new KeyValuePair<string, string>(BrasarenStorageConfig.PublishingScheduleBlobName, BrasarenSeedData.EmptyPublishingScheduleJson);
        }
    }
}
