using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Azure;
using Azure.Identity;
using Azure.Storage.Blobs;

namespace ValnoTix.Storage;

/// <summary>
/// Bounded-time connectivity probe for Azure blob storage against the config container.
/// </summary>
/// <remarks>
/// Both probes return (bool success, string reason) and never throw — failure is a normal outcome.
/// </remarks>
public static class AzureBlobProbe
{
    /// <summary>List page size.</summary>
    private const int ProbePageSize = 20;

    /// <summary>Wall-clock budget per probe.</summary>
    private const int ProbeTimeoutSeconds = 10;

    /// <summary>Connectivity probe — retries disabled, 10-second wall-clock budget.</summary>
    private static BlobClientOptions ProbeOptions()
    {
        var options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2021_04_10);
        // With no retries, a failed attempt is reported at once rather than repeated past the
        // probe budget.
        options.Retry.MaxRetries = 0;
        // Cap a single stalled request at the same budget.
        options.Retry.NetworkTimeout = TimeSpan.FromSeconds(ProbeTimeoutSeconds);
        return options;
    }

    /// <summary>
    /// Probe the certificate path: ClientCertificateCredential against the config container.
    /// </summary>
    public static bool TryProbeCertificate(
        string tenantId,
        string clientId,
        string thumbprint,
        string storageAccount,
        string configContainer,
        out string failureReason)
    {
        failureReason = null;

        // All five inputs are required. Any null or empty one fails before the certificate store
        // is opened.
        if (string.IsNullOrEmpty(tenantId) ||
            string.IsNullOrEmpty(clientId) ||
            string.IsNullOrEmpty(thumbprint) ||
            string.IsNullOrEmpty(storageAccount) ||
            string.IsNullOrEmpty(configContainer))
        {
            failureReason = "missing-credentials";
            return false;
        }

        X509Certificate2 cert;
        try
        {
            // Throws when no certificate matches, and the reason then carries the exception
            // message.
            cert = FindCertByThumbprint(thumbprint);
        }
        catch (Exception ex)
        {
            failureReason = "cert-load-failed: " + thumbprint + " " + ex.Message;
            return false;
        }

        try
        {
            var credential = new ClientCertificateCredential(tenantId, clientId, cert);
            // The URI already names the container, so the client is scoped to that container only.
            Uri serviceUri = new Uri(AzureStorageConfig.OnlineStoragePath(storageAccount) + "/" + configContainer);
            var container = new BlobContainerClient(serviceUri, credential, ProbeOptions());
            return RunListProbe(container, out failureReason);
        }
        catch (Exception ex)
        {
            failureReason = "client-construct-failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>Probe the SAS path against the config container.</summary>
    public static bool TryProbeSas(
        string storageAccount,
        string configContainer,
        string configSas,
        out string failureReason)
    {
        failureReason = null;

        if (string.IsNullOrEmpty(storageAccount) ||
            string.IsNullOrEmpty(configContainer) ||
            string.IsNullOrEmpty(configSas))
        {
            failureReason = "missing-credentials";
            return false;
        }

        try
        {
            // Defensive: accept the SAS with or without a leading '?'.
            string token = configSas.StartsWith("?", StringComparison.Ordinal) ? configSas.Substring(1) : configSas;
            // The token becomes the query string and is the only authentication, so this client is
            // built without a credential.
            string baseUri = AzureStorageConfig.OnlineStoragePath(storageAccount) + "/" + configContainer + "?" + token;
            var container = new BlobContainerClient(new Uri(baseUri), ProbeOptions());
            return RunListProbe(container, out failureReason);
        }
        catch (Exception ex)
        {
            failureReason = "client-construct-failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Shared list probe — capped to a single item and bounded by 10 seconds. Distinguishes
    /// timeout from request failures in the reason.
    /// </summary>
    private static bool RunListProbe(BlobContainerClient container, out string failureReason)
    {
        failureReason = null;
        try
        {
            // This token bounds the whole enumeration, paging included. NetworkTimeout bounds only
            // a single request.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ProbeTimeoutSeconds)))
            {
                // Take(1) stops after the first blob. An empty container yields nothing and still
                // returns true.
                foreach (var _ in container.GetBlobs(cancellationToken: cts.Token).Take(1))
                {
                    // Materialise the first item; the wall-clock budget already capped the latency.
                    GC.KeepAlive(_);
                }
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            failureReason = "timeout-" + ProbeTimeoutSeconds + "s";
            return false;
        }
        catch (RequestFailedException rfe)
        {
            // Preserve status/error-code in the reason.
            failureReason = "azure-auth-" + rfe.Status + "-" + rfe.ErrorCode + ": " + rfe.Message;
            return false;
        }
        catch (Exception ex)
        {
            failureReason = "list-failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>Locate an X509Certificate2 by thumbprint in the LocalMachine personal store.</summary>
    private static X509Certificate2 FindCertByThumbprint(string thumbprint)
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadOnly);
            // With validOnly false, a thumbprint match counts whatever its validity. If there are
            // several matches, the first is used.
            var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            if (matches.Count == 0)
                throw new InvalidOperationException("certificate not found: " + thumbprint);
            return matches[0];
        }
    }
}
