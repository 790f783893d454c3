/*
 * Manages Entra ID app registrations and their service principals through Microsoft Graph: it
 * lists and creates registrations, adds a broker redirect URI, makes sure a service principal
 * exists, and attaches certificate credentials. All calls share one Graph client, built on first
 * use from the session's credential and then reused. The two update methods read the current
 * collection, add to a copy and patch back the whole list, so existing entries are sent along with
 * the new one. Those update methods take the registration's object id, which
 * CreateAppRegistrationAsync and ListAppRegistrationsAsync return as Id next to the AppId.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Microsoft.Graph;

namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Wraps the Graph `applications` and `servicePrincipals` endpoints. The Graph client
    /// is created on first use from the <see cref="TokenCredential"/> stored on the session.
    /// </summary>
    public sealed class AppRegistrationService
    {
        /// <summary>
        /// Supplies the credential for every Graph request this service makes.
        /// </summary>
        private readonly AzureAdminSession _session;
        /// <summary>
        /// Null until the Graph property is first read.
        /// </summary>
        private GraphServiceClient? _graph;

        public AppRegistrationService(AzureAdminSession session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
        }

        /// <summary>
        /// The .default scope asks for the Graph permissions already consented for the signed-in
        /// app instead of naming each one.
        /// </summary>
        private GraphServiceClient Graph => _graph ??= new GraphServiceClient(_session.Credential, new[] { "https://graph.microsoft.com/.default" });

        /// <summary>
        /// Lists app registrations in the target tenant.
        /// </summary>
        public async Task<IReadOnlyList<AppRegistrationSummary>> ListAppRegistrationsAsync(CancellationToken cancellationToken = default)
        {
            var response = await Graph.Applications.GetAsync(
                config =>
                {
                    // Only the fields AppRegistrationSummary needs are fetched.
                    config.QueryParameters.Select = new[] { "id", "appId", "displayName" };
                    // Pages of at most 200 are read; the next-page link is followed below until
                    // every registration has been listed.
                    config.QueryParameters.Top = 200;
                },
                cancellationToken).ConfigureAwait(false);

            var summaries = new List<AppRegistrationSummary>();
            // The loop ends when a page has no Value or carries no next-page link.
            while (response?.Value is not null)
            {
                foreach (var app in response.Value)
                {
                    // Entries without an AppId are left out of the result.
                    if (string.IsNullOrEmpty(app.AppId))
                    {
                        continue;
                    }
                    // A missing display name becomes "(unnamed)" so sorting and display always
                    // have text.
                    summaries.Add(new AppRegistrationSummary(app.Id!, app.AppId!, app.DisplayName ?? "(unnamed)"));
                }
                if (string.IsNullOrEmpty(response.OdataNextLink))
                {
                    break;
                }
                // The server-supplied next-page URL is requested as given rather than rebuilding
                // the query.
                response = await Graph.Applications.WithUrl(response.OdataNextLink).GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            // Case-insensitive ordinal sort, so "alpha" comes before "Beta" although 'B' has a
            // lower code than 'a'.
            summaries.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
            return summaries;
        }

        /// <summary>
        /// Creates a new app registration with a single-tenant audience and the given
        /// display name. Returns its <c>appId</c> and <c>objectId</c>.
        /// </summary>
        public async Task<AppRegistrationSummary> CreateAppRegistrationAsync(string displayName, CancellationToken cancellationToken = default)
        {
            // An empty name is rejected as well as null.
            if (string.IsNullOrEmpty(displayName))
            {
                throw new ArgumentNullException(nameof(displayName));
            }

            // AzureADMyOrg limits sign-in to accounts in the registration's own tenant.
            var app = new Microsoft.Graph.Models.Application
            {
                DisplayName = displayName,
                SignInAudience = "AzureADMyOrg",
            };

            var created = await Graph.Applications.PostAsync(app, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Id is the object id the Add methods expect; AppId is the client id.
            return new AppRegistrationSummary(created!.Id!, created.AppId!, created.DisplayName);
        }

        /// <summary>
        /// Appends a broker redirect URI (<c>ms-appx-web://microsoft.aad.brokerplugin/&lt;appId&gt;</c>)
        /// to the target tenant's app registration. The URI is not added twice if it
        /// is already present.
        /// </summary>
        public async Task AddWamRedirectUriAsync(string applicationObjectId, string appId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(applicationObjectId))
            {
                throw new ArgumentNullException(nameof(applicationObjectId));
            }
            if (string.IsNullOrEmpty(appId))
            {
                throw new ArgumentNullException(nameof(appId));
            }

            var target = $"ms-appx-web://microsoft.aad.brokerplugin/{appId}";

            // Only publicClient is read, because only its redirect URIs are changed.
            var current = await Graph.Applications[applicationObjectId].GetAsync(
                config => { config.QueryParameters.Select = new[] { "id", "publicClient" }; },
                cancellationToken).ConfigureAwait(false);

            // Existing URIs are copied first so the patch keeps them alongside the broker URI.
            var redirectUris = new List<string>();
            if (current?.PublicClient?.RedirectUris is not null)
            {
                redirectUris.AddRange(current.PublicClient.RedirectUris);
            }

            var alreadyPresent = false;
            foreach (var existing in redirectUris)
            {
                // Comparison ignores case, so a URI differing only in letter case counts as
                // already present and is not added again.
                if (string.Equals(existing, target, StringComparison.OrdinalIgnoreCase))
                {
                    alreadyPresent = true;
                    break;
                }
            }
            if (!alreadyPresent)
            {
                redirectUris.Add(target);
            }

            var patch = new Microsoft.Graph.Models.Application
            {
                PublicClient = new Microsoft.Graph.Models.PublicClientApplication
                {
                    RedirectUris = redirectUris,
                },
            };

            // The patch is sent even when nothing was added; it then writes back the same list.
            await Graph.Applications[applicationObjectId].PatchAsync(patch, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Ensures a service principal exists for the given appId in the target tenant.
        /// Returns the service principal's object id.
        /// </summary>
        public async Task<string> EnsureServicePrincipalAsync(string appId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(appId))
            {
                throw new ArgumentNullException(nameof(appId));
            }

            var existing = await Graph.ServicePrincipals.GetAsync(
                config =>
                {
                    // Single quotes are doubled as OData string escaping, so an appId of O'x gives
                    // the filter appId eq 'O''x'.
                    config.QueryParameters.Filter = $"appId eq '{appId.Replace("'", "''")}'";
                    config.QueryParameters.Select = new[] { "id", "appId" };
                },
                cancellationToken).ConfigureAwait(false);

            // When a principal exists, the first match's object id is returned and nothing is
            // created.
            if (existing?.Value is not null && existing.Value.Count > 0)
            {
                return existing.Value[0].Id!;
            }

            // The new principal is created enabled, so it can be used right away.
            var sp = new Microsoft.Graph.Models.ServicePrincipal
            {
                AppId = appId,
                AccountEnabled = true,
            };
            // The object id of the new service principal is returned, not the appId.
            var created = await Graph.ServicePrincipals.PostAsync(sp, cancellationToken: cancellationToken).ConfigureAwait(false);
            return created!.Id!;
        }

        /// <summary>
        /// Adds an X.509 certificate (DER bytes) as a <c>KeyCredential</c> on the
        /// app registration, keeping the credentials already present.
        /// </summary>
        public async Task AddCertificateCredentialAsync(
            string applicationObjectId,
            byte[] rawDerPublicCert,
            string displayName,
            DateTimeOffset notBefore,
            DateTimeOffset expiresOn,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(applicationObjectId))
            {
                throw new ArgumentNullException(nameof(applicationObjectId));
            }
            // Null and empty arrays are both rejected, with ArgumentException rather than
            // ArgumentNullException.
            if (rawDerPublicCert is null || rawDerPublicCert.Length == 0)
            {
                throw new ArgumentException("Must be non-empty DER bytes.", nameof(rawDerPublicCert));
            }

            // Only keyCredentials are read, as they are the only property patched below.
            var current = await Graph.Applications[applicationObjectId].GetAsync(
                config => { config.QueryParameters.Select = new[] { "id", "keyCredentials" }; },
                cancellationToken).ConfigureAwait(false);

            // Current credentials are copied so the patch keeps them next to the new certificate.
            var keys = new List<Microsoft.Graph.Models.KeyCredential>();
            if (current?.KeyCredentials is not null)
            {
                keys.AddRange(current.KeyCredentials);
            }
            // An AsymmetricX509Cert with Verify usage holds only the public certificate, which
            // checks signatures made with the matching private key.
            keys.Add(new Microsoft.Graph.Models.KeyCredential
            {
                Type = "AsymmetricX509Cert",
                Usage = "Verify",
                Key = rawDerPublicCert,
                DisplayName = displayName,
                StartDateTime = notBefore,
                EndDateTime = expiresOn,
            });

            var patch = new Microsoft.Graph.Models.Application
            {
                KeyCredentials = keys,
            };

            // The patch carries the combined list, old credentials plus the new one.
            await Graph.Applications[applicationObjectId].PatchAsync(patch, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }
}
