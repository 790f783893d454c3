using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Storage;
using Azure.ResourceManager.Storage.Models;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;

namespace ValnoTix.CentralView.AzureAdmin;

/// <summary>
/// Thin wrapper around the ARM Resource Management SDK for Storage accounts.
/// It lists and creates accounts, creates any missing containers, reads
/// account keys, and builds container-scoped SAS bundles signed with a
/// user-delegation key.
///
/// Every public method takes the specific subscription/resource-group/account
/// identifiers the caller has already resolved — this service does NOT
/// hard-code a default subscription.
/// </summary>
public sealed class StorageAccountService
{
    private readonly AzureAdminSession _session;
    private ArmClient? _arm;

    public StorageAccountService(AzureAdminSession session)
    {
        // The session is required up front because its credential is used by both the ARM and Blob
        // clients.
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// The ARM client is created on first use and then reused for the life of this service. Its
    /// credential is captured at that moment from the session.
    /// </summary>
    private ArmClient Arm => _arm ??= new ArmClient(_session.Credential);

    private ResourceGroupResource GetResourceGroup(string subscriptionId, string resourceGroupName)
    {
        // Parse throws if the subscription or group value produces a malformed resource ID, for
        // example an empty segment. No network call happens here.
        var resourceGroupId = ResourceIdentifier.Parse(
            $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}");
        // This only builds a resource reference. Whether the group exists is discovered by the
        // first call made against it.
        return Arm.GetResourceGroupResource(resourceGroupId);
    }

    /// <summary>
    /// Enumerates all Storage accounts in the given resource group. Returns
    /// the account name plus the primary blob endpoint (e.g.
    /// <c>https://acct.blob.core.windows.net/</c>; may include the domain of
    /// a different cloud for sovereign tenants).
    /// </summary>
    public async Task<IReadOnlyList<StorageAccountSummary>> ListStorageAccountsAsync(
        string subscriptionId, string resourceGroupName, CancellationToken cancellationToken = default)
    {
        var results = new List<StorageAccountSummary>();
        var rg = GetResourceGroup(subscriptionId, resourceGroupName);
        await foreach (var account in rg.GetStorageAccounts()
            .GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // PrimaryEndpoints or BlobUri may be absent from the returned data, so the endpoint
            // can be null in the summary.
            results.Add(new StorageAccountSummary(
                account.Data.Name,
                account.Data.Location.Name,
                account.Data.PrimaryEndpoints?.BlobUri?.ToString()));
        }

        // Results are sorted case-insensitively by name so the order is stable regardless of the
        // order ARM pages them back.
        results.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return results;
    }

    /// <summary>
    /// Creates a new Standard LRS, StorageV2 Storage account in the given
    /// resource group and location, and waits until the ARM operation
    /// completes. Throws <see cref="Azure.RequestFailedException"/> if ARM
    /// rejects the request — e.g. because the selected subscription isn't
    /// registered for the Microsoft.Storage resource provider yet.
    /// </summary>
    public async Task<StorageAccountSummary> CreateStorageAccountAsync(
        string subscriptionId, string resourceGroupName, string accountName, string location,
        CancellationToken cancellationToken = default)
    {
        // Empty strings are rejected along with null, each reported as ArgumentNullException.
        if (string.IsNullOrEmpty(accountName)) throw new ArgumentNullException(nameof(accountName));
        if (string.IsNullOrEmpty(location)) throw new ArgumentNullException(nameof(location));
        var rg = GetResourceGroup(subscriptionId, resourceGroupName);

        var content = new StorageAccountCreateOrUpdateContent(
            new StorageSku(StorageSkuName.StandardLrs),
            StorageKind.StorageV2,
            new AzureLocation(location))
        {
            AccessTier = StorageAccountAccessTier.Hot,
            MinimumTlsVersion = StorageMinimumTlsVersion.Tls1_2,
            // Public blob access OFF at the account level — content is served via container-scoped SAS.
            AllowBlobPublicAccess = false,
            EnableHttpsTrafficOnly = true,
        };

        // WaitUntil.Completed blocks until ARM finishes provisioning, so operation.Value holds the
        // final account data, including its endpoints.
        var operation = await rg.GetStorageAccounts()
            .CreateOrUpdateAsync(Azure.WaitUntil.Completed, accountName, content, cancellationToken)
            .ConfigureAwait(false);

        var account = operation.Value;
        return new StorageAccountSummary(
            account.Data.Name,
            account.Data.Location.Name,
            account.Data.PrimaryEndpoints?.BlobUri?.ToString());
    }

    /// <summary>
    /// Lists the names of all blob containers in an existing account.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListContainersAsync(
        string subscriptionId, string resourceGroupName, string accountName,
        CancellationToken cancellationToken = default)
    {
        var results = new List<string>();
        var rg = GetResourceGroup(subscriptionId, resourceGroupName);
        var account = await rg.GetStorageAccountAsync(accountName, null, cancellationToken).ConfigureAwait(false);
        var containers = account.Value.GetBlobService().GetBlobContainers();
        await foreach (var container in containers.GetAllAsync(maxpagesize: (string)null, filter: null, include: null, cancellationToken: cancellationToken).ConfigureAwait(false))
            results.Add(container.Data.Name);

        // Container names are sorted the same way as account names for consistent display.
        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    /// <summary>
    /// Idempotently ensures the four required containers (plus the optional
    /// CentralView container, when given) exist. Any that already exist are
    /// left untouched; missing ones are created with no public access.
    /// </summary>
    public async Task EnsureContainersAsync(
        string subscriptionId, string resourceGroupName, string accountName,
        string machineGroupsContainer, string publishingContainer, string contentContainer, string inventoryContainer,
        string? centralViewContainer = null,
        CancellationToken cancellationToken = default)
    {
        var rg = GetResourceGroup(subscriptionId, resourceGroupName);
        var account = await rg.GetStorageAccountAsync(accountName, null, cancellationToken).ConfigureAwait(false);
        var blobService = account.Value.GetBlobService().GetBlobContainers();

        // The containers are created one at a time in this order. If a later one fails, the
        // earlier ones stay created, and a rerun only adds what is still missing.
        await EnsureContainerAsync(blobService, machineGroupsContainer, cancellationToken).ConfigureAwait(false);
        await EnsureContainerAsync(blobService, publishingContainer, cancellationToken).ConfigureAwait(false);
        await EnsureContainerAsync(blobService, contentContainer, cancellationToken).ConfigureAwait(false);
        await EnsureContainerAsync(blobService, inventoryContainer, cancellationToken).ConfigureAwait(false);
        // The optional container is skipped on both null and empty. The four required names go
        // straight to EnsureContainerAsync, which throws on an empty name.
        if (!string.IsNullOrEmpty(centralViewContainer))
            await EnsureContainerAsync(blobService, centralViewContainer!, cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureContainerAsync(
        BlobContainerCollection blobService, string containerName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(containerName)) throw new ArgumentNullException(nameof(containerName));

        // Checking first leaves an existing container's settings, including its public access
        // level, as they are. Calling CreateOrUpdate directly would overwrite them with the data
        // below.
        var exists = await blobService.ExistsAsync(containerName, cancellationToken).ConfigureAwait(false);
        if (exists.Value)
            return;

        var data = new BlobContainerData
        {
            PublicAccess = StoragePublicAccessType.None,
        };
        await blobService.CreateOrUpdateAsync(Azure.WaitUntil.Completed, containerName, data, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up the first non-empty key for a storage account via ARM listKeys.
    /// </summary>
    public async Task<string> GetAccountKeyAsync(
        string subscriptionId, string resourceGroupName, string accountName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(accountName)) throw new ArgumentNullException(nameof(accountName));

        var rg = GetResourceGroup(subscriptionId, resourceGroupName);
        var account = await rg.GetStorageAccountAsync(accountName, null, cancellationToken).ConfigureAwait(false);
        var keys = await account.Value.GetKeysAsync((ListKeysRequestExpand?)null, cancellationToken).ConfigureAwait(false);
        // Each level of the listKeys response is null-checked. Keys with empty values are skipped,
        // and the first usable one in the returned order wins.
        if (keys?.Value?.Keys != null)
        {
            foreach (var key in keys.Value.Keys)
            {
                if (!string.IsNullOrEmpty(key.Value))
                    return key.Value;
            }
        }

        // This is reached both when no keys come back and when every returned key is empty.
        throw new InvalidOperationException(
            $"Storage account '{accountName}' returned no usable keys.");
    }

    /// <summary>
    /// Produces three container-scoped, user-delegation SAS tokens for the
    /// config / content / inventory containers. Each token covers one
    /// container with the same permission set and is signed with a
    /// user-delegation key fetched via Microsoft Entra.
    /// <para>
    /// User-delegation SAS is signed with a key obtained via the Blob
    /// service's <c>GetUserDelegationKey</c> operation, which is governed by
    /// Azure RBAC (the signing identity needs the
    /// <c>Microsoft.Storage/storageAccounts/blobServices/generateUserDelegationKey/action</c>
    /// permission, granted e.g. by Storage Blob Data Contributor) — and, unlike
    /// account-key SAS, it is permitted when key access is disabled.
    /// </para>
    /// </summary>
    public async Task<ContainerSasBundle> GenerateContainerSasBundleAsync(
        string accountName, string configContainer, string contentContainer, string inventoryContainer,
        DateTimeOffset startsOn, DateTimeOffset expiresOn,
        CancellationToken cancellationToken = default)
    {
        // All names are validated before the delegation key is requested, so bad input never costs
        // a network round trip.
        if (string.IsNullOrEmpty(accountName)) throw new ArgumentNullException(nameof(accountName));
        if (string.IsNullOrEmpty(configContainer)) throw new ArgumentNullException(nameof(configContainer));
        if (string.IsNullOrEmpty(contentContainer)) throw new ArgumentNullException(nameof(contentContainer));
        if (string.IsNullOrEmpty(inventoryContainer)) throw new ArgumentNullException(nameof(inventoryContainer));

        // One delegation key signs all three tokens. It is requested for the same start and expiry
        // as the tokens, so none of them can outlive the key that signed it.
        var userDelegationKey = await GetUserDelegationKeyAsync(accountName, startsOn, expiresOn, cancellationToken)
            .ConfigureAwait(false);

        var configPublisherSas = BuildContainerSas(
            accountName, configContainer, userDelegationKey, startsOn, expiresOn);
        var contentPublisherSas = BuildContainerSas(
            accountName, contentContainer, userDelegationKey, startsOn, expiresOn);
        var inventorySas = BuildContainerSas(
            accountName, inventoryContainer, userDelegationKey, startsOn, expiresOn);

        return new ContainerSasBundle(configPublisherSas, contentPublisherSas, inventorySas);
    }

    /// <summary>
    /// Fetches a User Delegation Key from the account's Blob service (signed by
    /// Microsoft Entra). This is the key material the user-delegation SAS is
    /// signed with.
    /// </summary>
    public async Task<UserDelegationKey> GetUserDelegationKeyAsync(
        string accountName, DateTimeOffset startsOn, DateTimeOffset expiresOn,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(accountName)) throw new ArgumentNullException(nameof(accountName));

        // The Blob endpoint is built from the account name with AzureStorageConfig.BlobEndpointFormat,
        // and the session credential must be accepted by that endpoint. The ARM-reported blob URI is
        // not consulted here.
        var serviceUri = new Uri(ValnoTix.Storage.AzureStorageConfig.OnlineStoragePath(accountName) + "/");
        var blobServiceClient = new BlobServiceClient(serviceUri, _session.Credential);
        // The call authenticates with the session's token credential, not an account key. It fails
        // if that identity lacks the delegation-key permission described on the bundle method.
        Azure.Response<UserDelegationKey> response = await blobServiceClient
            .GetUserDelegationKeyAsync(startsOn, expiresOn, cancellationToken).ConfigureAwait(false);
        return response.Value;
    }

    private static string BuildContainerSas(
        string accountName, string containerName, UserDelegationKey userDelegationKey,
        DateTimeOffset startsOn, DateTimeOffset expiresOn)
    {
        // Resource "c" scopes the token to the whole container rather than to a single blob, which
        // is why no BlobName is set.
        var sasBuilder = new BlobSasBuilder
        {
            BlobContainerName = containerName,
            Resource = "c",
            StartsOn = startsOn,
            ExpiresOn = expiresOn,
            Protocol = SasProtocol.Https,
        };
        // The same permission set goes on every container in the bundle. A holder can read, list,
        // create, overwrite and delete any blob in that container until the expiry time.
        sasBuilder.SetPermissions(
            BlobContainerSasPermissions.Read
            | BlobContainerSasPermissions.Create
            | BlobContainerSasPermissions.Write
            | BlobContainerSasPermissions.Delete
            | BlobContainerSasPermissions.List);

        // The signature uses the delegation key's values and the account name. A token built for
        // one account will not validate against another account, even when the container name
        // matches.
        return sasBuilder.ToSasQueryParameters(userDelegationKey, accountName).ToString();
    }
}
