/*
 * Checks, without changing anything, whether a storage account used as a publish target has every
 * container and seed blob it needs, and defines small immutable result types. The two public
 * verify methods differ only in how they build a BlobServiceClient: one uses an account key, the
 * other the session credential. Both point it at the endpoint from
 * AzureStorageConfig.OnlineStoragePath and pass it to one shared check. That check first probes
 * five named containers, then probes each seed target from
 * ConfigBootstrapService.EnumerateSeedTargets, and returns both missing lists in a
 * StorageReadinessReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Storage;
using Azure.ResourceManager.Storage.Models;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using ValnoTix.Storage;

namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Holds one SAS string per container role, set once in the constructor with no validation, so
    /// null or empty values pass through unchanged.
    /// </summary>
    public sealed class ContainerSasBundle
    {
        private readonly string _configSas;
        private readonly string _contentSas;
        private readonly string _inventorySas;

        public ContainerSasBundle(string configSas, string contentSas, string inventorySas)
        {
            _configSas = configSas;
            _contentSas = contentSas;
            _inventorySas = inventorySas;
        }

        public string ConfigSas { get { return _configSas; } }
        public string ContentSas { get { return _contentSas; } }
        public string InventorySas { get { return _inventorySas; } }
    }

    /// <summary>Lightweight summary of an Azure Storage account suitable for populating a UI picker.</summary>
    public sealed class StorageAccountSummary
    {
        private readonly string _name;
        private readonly string _location;
        private readonly string _blobEndpoint;

        public StorageAccountSummary(string name, string location, string blobEndpoint)
        {
            _name = name;
            _location = location;
            _blobEndpoint = blobEndpoint;
        }

        public string Name { get { return _name; } }
        public string Location { get { return _location; } }
        public string BlobEndpoint { get { return _blobEndpoint; } }

        public override string ToString()
        {
            // For example, name "acct1" and location "westeurope" yield "acct1 (westeurope)".
            return _name + " (" + _location + ")";
        }
    }

    /// <summary>Missing publishing prerequisites that the Admin can repair by rerunning provisioning.</summary>
    public sealed class StorageReadinessReport
    {
        private readonly IReadOnlyList<string> _missingContainers;
        private readonly IReadOnlyList<string> _missingBlobs;

        /// <summary>
        /// The constructor is internal, so only this assembly creates reports; the lists are stored
        /// by reference, and a null list would make IsReady throw.
        /// </summary>
        internal StorageReadinessReport(IReadOnlyList<string> missingContainers, IReadOnlyList<string> missingBlobs)
        {
            _missingContainers = missingContainers;
            _missingBlobs = missingBlobs;
        }

        public IReadOnlyList<string> MissingContainers { get { return _missingContainers; } }
        public IReadOnlyList<string> MissingBlobs { get { return _missingBlobs; } }
        /// <summary>
        /// True only when both lists are empty; a single missing blob makes it false even when
        /// every container exists.
        /// </summary>
        public bool IsReady { get { return _missingContainers.Count == 0 && _missingBlobs.Count == 0; } }
    }

    /// <summary>
    /// Verifies that a machine-group publish target contains the complete prerequisite object
    /// set Central View expects. The check never mutates Azure state.
    /// </summary>
    public sealed class StorageReadinessService
    {
        /// <summary>
        /// Checks required containers and blobs using an Admin-entered storage account key. The key is
        /// kept in memory only and never persisted by Admin.
        /// </summary>
        public async Task<StorageReadinessReport> VerifyWithAccountKeyAsync(
            string storageAccountName,
            string accountKey,
            string machineGroupsContainer,
            string publishingContainer,
            string contentContainer,
            string inventoryContainer,
            string centralViewContainer,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Null and empty are both rejected with ArgumentNullException; container names are
            // validated later, inside VerifyAsync.
            if (string.IsNullOrEmpty(storageAccountName))
                throw new ArgumentNullException("storageAccountName");
            if (string.IsNullOrEmpty(accountKey))
                throw new ArgumentNullException("accountKey");

            // The blob endpoint comes from AzureStorageConfig.BlobEndpointFormat (public cloud by
            // default), so this overload reaches only accounts under that endpoint.
            var client = new BlobServiceClient(
                new Uri(AzureStorageConfig.OnlineStoragePath(storageAccountName)),
                new StorageSharedKeyCredential(storageAccountName, accountKey));

            return await VerifyAsync(
                client,
                machineGroupsContainer,
                publishingContainer,
                contentContainer,
                inventoryContainer,
                centralViewContainer,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks the same required containers and blobs with the credential of the signed-in
        /// session. This is used for saved accounts without a remembered key.
        /// </summary>
        public async Task<StorageReadinessReport> VerifyWithAdminSessionAsync(
            AzureAdminSession session,
            string storageAccountName,
            string machineGroupsContainer,
            string publishingContainer,
            string contentContainer,
            string inventoryContainer,
            string centralViewContainer,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (session == null)
                throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(storageAccountName))
                throw new ArgumentNullException("storageAccountName");

            // Targets the same endpoint format as the key overload but authenticates with the
            // session's credential instead of a shared key.
            var client = new Azure.Storage.Blobs.BlobServiceClient(
                new Uri(AzureStorageConfig.OnlineStoragePath(storageAccountName)),
                session.Credential);
            return await VerifyAsync(
                client,
                machineGroupsContainer,
                publishingContainer,
                contentContainer,
                inventoryContainer,
                centralViewContainer,
                cancellationToken).ConfigureAwait(false);
        }

        private static async Task<StorageReadinessReport> VerifyAsync(
            BlobServiceClient client,
            string machineGroupsContainer,
            string publishingContainer,
            string contentContainer,
            string inventoryContainer,
            string centralViewContainer,
            CancellationToken cancellationToken)
        {
            // This array order sets both the probe order and the order of names in
            // MissingContainers.
            var requiredContainers = new[]
            {
                machineGroupsContainer,
                publishingContainer,
                contentContainer,
                inventoryContainer,
                centralViewContainer
            };

            var missingContainers = new List<string>();
            for (int i = 0; i < requiredContainers.Length; i++)
            {
                var containerName = requiredContainers[i];
                // An empty name throws partway through the loop, possibly after earlier containers
                // were already probed, and no report is returned; the exception names
                // "containerName", not the caller's parameter.
                if (string.IsNullOrEmpty(containerName))
                    throw new ArgumentNullException("containerName", "A required container name is empty.");

                // Probes run one at a time, one request per container; a cancelled token surfaces
                // as an exception rather than a partial report.
                var exists = await client.GetBlobContainerClient(containerName)
                    .ExistsAsync(cancellationToken)
                    .ConfigureAwait(false);
                // If the same name is passed for two roles, it is probed twice and can appear
                // twice in the list.
                if (!exists.Value) missingContainers.Add(containerName);
            }

            var missingBlobs = new List<string>();
            // Each target pairs a container name (Key) with a blob name (Value). Only the
            // machine-groups and publishing containers are passed in, so the content, inventory
            // and central-view containers are checked for existence only.
            var expectedBlobs = ConfigBootstrapService.EnumerateSeedTargets(
                machineGroupsContainer,
                publishingContainer);
            foreach (var expectedBlob in expectedBlobs)
            {
                // Blobs in a container already reported missing are skipped. A missing publishing
                // container therefore shows up once, not once per expected blob, and its blobs are
                // only checked on a later run once the container exists.
                if (missingContainers.Contains(expectedBlob.Key))
                    continue;

                var exists = await client.GetBlobContainerClient(expectedBlob.Key)
                    .GetBlobClient(expectedBlob.Value)
                    .ExistsAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (!exists.Value)
                    missingBlobs.Add(expectedBlob.Key + "/" + expectedBlob.Value);
            }

            return new StorageReadinessReport(missingContainers, missingBlobs);
        }
    }
}
