namespace ValnoTix.CentralView.AzureAdmin
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Azure;
    using Azure.Core;
    using Azure.ResourceManager;
    using Azure.ResourceManager.Resources;
    using Azure.ResourceManager.Resources.Models;

    /// <summary>
    /// Lists subscriptions and resource groups for the new-session wizard's pickers.
    /// </summary>
    /// <remarks>
    /// Microsoft Graph does not expose a subscription-listing API; Azure subscription
    /// membership lives in the Azure control plane. So this service is backed by the
    /// Azure Resource Manager SDK (<see cref="ArmClient"/>), authenticated with the
    /// session's <see cref="TokenCredential"/>.
    /// </remarks>
    public sealed class SubscriptionService
    {
        private readonly AzureAdminSession session;
        /// <summary>
        /// Created on first use by Client and then reused for every call; the getter has no
        /// locking, so concurrent first calls may each build a client.
        /// </summary>
        private ArmClient armClient;

        public SubscriptionService(AzureAdminSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            this.session = session;
        }

        /// <summary>Gets the lazily-created (and cached) Azure Resource Manager client.</summary>
        private ArmClient Client => this.armClient ?? (this.armClient = new ArmClient(this.session.Credential));

        /// <summary>
        /// Async enumerates the signed-in principal's subscriptions via the Azure
        /// Resource Manager SDK.
        /// </summary>
        public async Task<IReadOnlyList<SubscriptionSummary>> ListSubscriptionsAsync(CancellationToken cancellationToken = default)
        {
            var subscriptions = new List<SubscriptionSummary>();
            // Pages are fetched lazily by the SDK; the whole list is materialized before
            // returning, so cancellation mid-way discards the partial list.
            await foreach (SubscriptionResource subscription in this.Client.GetSubscriptions().GetAllAsync(cancellationToken).ConfigureAwait(false))
            {
                var data = subscription.Data;
                subscriptions.Add(new SubscriptionSummary(
                    data.SubscriptionId,
                    data.DisplayName,
                    data.TenantId?.ToString()));
            }

            return subscriptions;
        }

        /// <summary>Async enumerates the resource groups in the given subscription id.</summary>
        public async Task<IReadOnlyList<ResourceGroupSummary>> ListResourceGroupsAsync(string subscriptionId, CancellationToken cancellationToken = default)
        {
            // Empty strings are rejected too, but reported as ArgumentNullException like null.
            if (string.IsNullOrEmpty(subscriptionId))
            {
                throw new ArgumentNullException(nameof(subscriptionId));
            }

            // The id is built by plain concatenation, so a subscription id containing '/' or other
            // path text changes the parsed identifier.
            SubscriptionResource subscription = this.Client.GetSubscriptionResource(
                ResourceIdentifier.Parse("/subscriptions/" + subscriptionId));

            var result = new List<ResourceGroupSummary>();
            await foreach (ResourceGroupResource group in subscription.GetResourceGroups().GetAllAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                result.Add(new ResourceGroupSummary(group.Data.Name, group.Data.Location.Name));
            }

            // Deterministic ordering for a stable picker list.
            result.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            return result;
        }

        /// <summary>Creates (or updates) a resource group in the given subscription.</summary>
        /// <param name="subscriptionId">The target subscription.</param>
        /// <param name="resourceGroupName">Name of the resource group to create.</param>
        /// <param name="location">A resource location (region) name, e.g. <c>eastus</c>.</param>
        /// <param name="cancellationToken">The operation cancellation signal.</param>
        /// <returns>A task that completes with the created resource group summary.</returns>
        public async Task<ResourceGroupSummary> CreateResourceGroupAsync(
            string subscriptionId,
            string resourceGroupName,
            string location,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(subscriptionId))
            {
                throw new ArgumentNullException(nameof(subscriptionId));
            }

            if (string.IsNullOrEmpty(resourceGroupName))
            {
                throw new ArgumentNullException(nameof(resourceGroupName));
            }

            if (string.IsNullOrEmpty(location))
            {
                throw new ArgumentNullException(nameof(location));
            }

            SubscriptionResource subscription = this.Client.GetSubscriptionResource(
                ResourceIdentifier.Parse("/subscriptions/" + subscriptionId));

            // The location string is passed through as given, e.g. "eastus"; it is not checked
            // against ListLocationsAsync.
            ResourceGroupData content = new ResourceGroupData(new AzureLocation(location));
            // CreateOrUpdate returns the existing group when the name is already in use, so
            // calling this for an existing group does not fail on the duplicate.
            // WaitUntil.Completed makes the await last until the operation finishes.
            ArmOperation<ResourceGroupResource> operation =
                await subscription.GetResourceGroups()
                    .CreateOrUpdateAsync(WaitUntil.Completed, resourceGroupName, content, cancellationToken)
                    .ConfigureAwait(false);

            ResourceGroupResource created = operation.Value;
            return new ResourceGroupSummary(created.Data.Name, created.Data.Location.Name);
        }

        /// <summary>
        /// Lists all Azure locations (regions) visible in the given subscription.
        /// Only locations whose <see cref="LocationExpanded.Metadata"/> region-type is
        /// <see cref="RegionType.Physical"/> are returned. The list is sorted by
        /// <see cref="LocationSummary.DisplayName"/> (ordinal, case-insensitive) for a stable picker order.
        /// </summary>
        /// <param name="subscriptionId">The target subscription id.</param>
        /// <param name="cancellationToken">Propagates operation cancellation.</param>
        /// <returns>A read-only list of <see cref="LocationSummary"/> items ready for picker population.</returns>
        public async Task<IReadOnlyList<LocationSummary>> ListLocationsAsync(
            string subscriptionId,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(subscriptionId))
            {
                throw new ArgumentNullException(nameof(subscriptionId));
            }

            SubscriptionResource subscription = this.Client.GetSubscriptionResource(
                ResourceIdentifier.Parse("/subscriptions/" + subscriptionId));

            var locations = new List<LocationSummary>();
            await foreach (LocationExpanded loc in subscription.GetLocationsAsync(cancellationToken: cancellationToken)
                                                               .ConfigureAwait(false))
            {
                // Only surface physical regions.
                if (loc.Metadata?.RegionType != null && loc.Metadata.RegionType.Value == RegionType.Physical)
                {
                    locations.Add(new LocationSummary(loc.Name, loc.DisplayName));
                }
            }

            // Deterministic ordering for the picker list (consistent with ListResourceGroupsAsync).
            locations.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.DisplayName, b.DisplayName));

            return locations;
        }

        /// <summary>
        /// Delay in milliseconds between registration-state polls.
        /// </summary>
        private const int ProviderPollDelayMilliseconds = 3000;

        /// <summary>
        /// Maximum number of 3-second polls after registration before giving up.
        /// </summary>
        private const int ProviderPollMaxAttempts = 30;

        /// <summary>
        /// Returns <c>true</c> when the resource provider
        /// <paramref name="resourceProviderNamespace"/> reports
        /// <c>Registered</c> on the given <paramref name="subscriptionId"/>.
        /// </summary>
        public async Task<bool> IsResourceProviderRegisteredAsync(
            string subscriptionId,
            string resourceProviderNamespace,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(subscriptionId))
            {
                throw new ArgumentNullException(nameof(subscriptionId));
            }

            if (string.IsNullOrEmpty(resourceProviderNamespace))
            {
                throw new ArgumentNullException(nameof(resourceProviderNamespace));
            }

            SubscriptionResource subscription = this.Client.GetSubscriptionResource(
                ResourceIdentifier.Parse("/subscriptions/" + subscriptionId));

            // The provider is looked up on each call rather than cached, so the state reflects the
            // service at call time.
            Azure.Response<ResourceProviderResource> resp = await subscription
                .GetResourceProviderAsync(resourceProviderNamespace, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Compared case-insensitively against the literal "Registered"; any other state, or a
            // null state, yields false.
            return string.Equals(resp.Value.Data.RegistrationState, "Registered", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers the resource provider <paramref name="resourceProviderNamespace"/> on the
        /// given subscription and polls its registration state until it reports <c>Registered</c>,
        /// throwing when it does not within the allotted number of polls.
        /// </summary>
        public async Task RegisterResourceProviderAsync(
            string subscriptionId,
            string resourceProviderNamespace,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(subscriptionId))
            {
                throw new ArgumentNullException(nameof(subscriptionId));
            }

            if (string.IsNullOrEmpty(resourceProviderNamespace))
            {
                throw new ArgumentNullException(nameof(resourceProviderNamespace));
            }

            SubscriptionResource subscription = this.Client.GetSubscriptionResource(
                ResourceIdentifier.Parse("/subscriptions/" + subscriptionId));

            Azure.Response<ResourceProviderResource> resp = await subscription
                .GetResourceProviderAsync(resourceProviderNamespace, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Registration is requested once; the loop below only reads state and never re-sends
            // the request.
            await resp.Value.RegisterAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            // Poll registration state until done or a sane ceiling.
            string state = null;
            // At most 30 polls 3000 ms apart, so the wait after RegisterAsync is about 30 × 3 s =
            // 90 s before the timeout exception; changing either constant changes that budget.
            for (int attempt = 0; attempt < ProviderPollMaxAttempts; attempt += 1)
            {
                // The delay comes before each poll, so the first state check happens 3 s after
                // RegisterAsync returns. Cancellation during the delay ends the wait with an
                // exception rather than a timeout.
                await System.Threading.Tasks.Task.Delay(ProviderPollDelayMilliseconds, cancellationToken).ConfigureAwait(false);
                Azure.Response<ResourceProviderResource> poll = await subscription
                    .GetResourceProviderAsync(resourceProviderNamespace, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // The last observed state is kept outside the loop so the timeout message can
                // report it; it stays null only if no poll completed, which shows as "unknown".
                state = poll.Value.Data.RegistrationState;
                if (string.Equals(state, "Registered", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            // Reached only after every poll returned a state other than Registered; the provider
            // registration has been requested and may still finish later, so a retry can succeed.
            throw new System.InvalidOperationException(
                "Registration of '" + resourceProviderNamespace + "' did not complete within the allotted time. " +
                "Last observed registration state: " + (state ?? "unknown") + ". " +
                "You may retry once the registration converges (Microsoft documents ~1 hour until available).");
        }
    }
}
