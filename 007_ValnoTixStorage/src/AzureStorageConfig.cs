using System;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Azure.Core;
using Azure.Identity;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace ValnoTix.Storage
{
    /// <summary>
    /// Configures how ValnoTix.Storage authenticates against Azure Storage
    /// and caches the shared <see cref="BlobServiceClient"/>s built from that
    /// configuration.
    ///
    /// <para>
    /// One of three auth modes can be configured. Each call to a Configure
    /// method replaces the previous configuration and clears the client
    /// cache:
    /// </para>
    /// <list type="bullet">
    ///   <item><description>
    ///     <b>TokenCredential</b> — call
    ///     <see cref="ConfigureTokenCredential(TokenCredential)"/> with any
    ///     <see cref="TokenCredential"/>.
    ///   </description></item>
    ///   <item><description>
    ///     <b>ClientCertificate</b> — call
    ///     <see cref="ConfigureClientCertificate"/> with the Entra tenant
    ///     id, application/client id, and an <see cref="X509Certificate2"/>
    ///     that includes its private key. The library wraps the
    ///     certificate in a <see cref="ClientCertificateCredential"/>.
    ///   </description></item>
    ///   <item><description>
    ///     <b>Sas</b> — supply a SAS provider keyed by
    ///     <c>(accountName, containerName)</c> via
    ///     <see cref="ConfigureSas"/>.
    ///   </description></item>
    /// </list>
    /// </summary>
    public static class AzureStorageConfig
    {
        /// <summary>Authentication modes supported by <see cref="AzureStorageConfig"/>.</summary>
        public enum AuthMode
        {
            /// <summary>No credential has been configured.</summary>
            NotConfigured = 0,

            /// <summary>Requests are authenticated with a
            /// <see cref="TokenCredential"/> registered via
            /// <see cref="ConfigureTokenCredential"/>.</summary>
            TokenCredential = 1,

            /// <summary>Requests are authenticated with an Entra
            /// client-certificate credential built from
            /// <see cref="ConfigureClientCertificate"/>.</summary>
            ClientCertificate = 2,

            /// <summary>Requests are authenticated with SAS tokens
            /// supplied by the registered SAS provider.</summary>
            Sas = 3
        }

        /// <summary>
        /// One lock guards the mode, credential, SAS provider and certificate expiry together, so a
        /// reader never pairs the mode of one configuration with the credential or provider of
        /// another.
        /// </summary>
        private static readonly object s_Lock = new object();

        private static AuthMode s_Mode = AuthMode.NotConfigured;
        private static TokenCredential? s_Credential;
        private static Func<string, string, string?>? s_SasProvider;
        private static DateTime? s_ClientCertificateNotAfterUtc;
        /// <summary>
        /// Keyed case-insensitively, so "MyAccount" and "myaccount" share one client, and whichever
        /// casing arrives first is the one built into the client's URI. Each entry keeps the
        /// credential it was built with, which is why every Configure method and Reset clears this
        /// cache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BlobServiceClient> s_Clients =
            new ConcurrentDictionary<string, BlobServiceClient>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The currently active authentication mode, or
        /// <see cref="AuthMode.NotConfigured"/> if no one has called a
        /// Configure method yet.</summary>
        public static AuthMode Mode
        {
            get { lock (s_Lock) { return s_Mode; } }
        }

        /// <summary>
        /// UTC expiry of the configured client certificate.
        /// <see langword="null"/> unless the current mode is
        /// <see cref="AuthMode.ClientCertificate"/>.
        /// </summary>
        public static DateTime? ClientCertificateNotAfterUtc
        {
            get { lock (s_Lock) { return s_ClientCertificateNotAfterUtc; } }
        }

        /// <summary>
        /// Switches the library into <see cref="AuthMode.TokenCredential"/>
        /// mode and registers the supplied <paramref name="credential"/> as
        /// the source of every storage auth token.
        /// </summary>
        /// <param name="credential">Any <see cref="TokenCredential"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="credential"/>
        /// is <see langword="null"/>.</exception>
        public static void ConfigureTokenCredential(TokenCredential credential)
        {
            // Checked before the lock, so a bad argument leaves the current configuration
            // untouched.
            if (credential == null) throw new ArgumentNullException(nameof(credential));
            lock (s_Lock)
            {
                s_Mode = AuthMode.TokenCredential;
                s_Credential = credential;
                s_ClientCertificateNotAfterUtc = null;
                s_SasProvider = null;
                // Clients already handed out keep the old credential; clearing only stops the
                // cache from returning them after the switch.
                s_Clients.Clear();
            }
        }

        /// <summary>
        /// Switches the library into
        /// <see cref="AuthMode.ClientCertificate"/> mode. Internally builds
        /// a <see cref="ClientCertificateCredential"/> from the Entra
        /// tenant/client identifiers and the supplied certificate.
        /// </summary>
        /// <param name="tenantId">Entra tenant (directory) id.</param>
        /// <param name="clientId">Application (client) id.</param>
        /// <param name="certificate">X.509 certificate with its associated
        /// private key.</param>
        /// <exception cref="ArgumentNullException"><paramref name="tenantId"/>,
        /// <paramref name="clientId"/>, or <paramref name="certificate"/> is
        /// <see langword="null"/> or empty.</exception>
        public static void ConfigureClientCertificate(
            string tenantId,
            string clientId,
            X509Certificate2 certificate)
        {
            if (string.IsNullOrEmpty(tenantId)) throw new ArgumentNullException(nameof(tenantId));
            if (string.IsNullOrEmpty(clientId)) throw new ArgumentNullException(nameof(clientId));
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));

            // Built outside the lock; if construction throws, the lock is never taken and the
            // previous configuration stays in effect.
            var cred = new ClientCertificateCredential(tenantId, clientId, certificate);
            // NotAfter is reported in local time, so it is converted once here to keep the
            // property's UTC contract.
            DateTime notAfterUtc = certificate.NotAfter.ToUniversalTime();
            lock (s_Lock)
            {
                s_Mode = AuthMode.ClientCertificate;
                s_Credential = cred;
                s_ClientCertificateNotAfterUtc = notAfterUtc;
                s_SasProvider = null;
                s_Clients.Clear();
            }
        }

        /// <summary>
        /// Switches the library into <see cref="AuthMode.Sas"/> mode. Each
        /// container client asks the supplied
        /// <paramref name="sasProvider"/> for a SAS token, keyed by storage
        /// account name and container name.
        /// </summary>
        /// <param name="sasProvider">Delegate invoked with the account name
        /// and container name. Returns the SAS token, with or without a
        /// leading <c>?</c>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="sasProvider"/>
        /// is <see langword="null"/>.</exception>
        public static void ConfigureSas(
            Func<string, string, string?>? sasProvider)
        {
            // The parameter is nullable, but null is rejected here, so Sas mode never holds a null
            // provider.
            if (sasProvider == null) throw new ArgumentNullException(nameof(sasProvider));
            lock (s_Lock)
            {
                s_Mode = AuthMode.Sas;
                s_SasProvider = sasProvider;
                s_Credential = null;
                s_ClientCertificateNotAfterUtc = null;
                s_Clients.Clear();
            }
        }

        /// <summary>Calls <see cref="ConfigureClientCertificate"/> again,
        /// swapping in a new credential.</summary>
        public static void ReconfigureClientCertificate(
            string tenantId,
            string clientId,
            X509Certificate2 certificate)
            => ConfigureClientCertificate(tenantId, clientId, certificate);

        /// <summary>Calls <see cref="ConfigureSas"/> again, swapping in a
        /// new SAS provider.</summary>
        public static void ReconfigureSas(
            Func<string, string, string?>? sasProvider)
            => ConfigureSas(sasProvider);

        /// <summary>Clears all configuration and the shared-client cache.</summary>
        public static void Reset()
        {
            lock (s_Lock)
            {
                s_Mode = AuthMode.NotConfigured;
                s_Credential = null;
                s_SasProvider = null;
                s_ClientCertificateNotAfterUtc = null;
                s_Clients.Clear();
            }
        }

        /// <summary>
        /// Returns a cached <see cref="BlobServiceClient"/> for the given
        /// storage account, creating one on demand from the currently
        /// configured credential.
        /// </summary>
        /// <param name="accountName">Storage account name, exactly as it
        /// appears in the URL (e.g. <c>myaccount</c> for
        /// <c>https://myaccount.blob.core.windows.net/…</c>).</param>
        /// <exception cref="ArgumentNullException"><paramref name="accountName"/>
        /// is <see langword="null"/> or empty.</exception>
        /// <returns><see langword="true"/> if the current mode supports a
        /// credential-authenticated <see cref="BlobServiceClient"/>; the
        /// out parameter is populated. <see langword="false"/> when no
        /// credential is configured or the mode is <c>Sas</c>.</returns>
        public static bool TryGetBlobServiceClient(string accountName, out BlobServiceClient? client)
        {
            if (string.IsNullOrEmpty(accountName)) throw new ArgumentNullException(nameof(accountName));

            AuthMode mode;
            TokenCredential? cred;
            // Both values are read and the client is cached under the lock, so a Configure call
            // that clears the cache never leaves a client of the replaced credential in it.
            lock (s_Lock)
            {
                mode = s_Mode;
                cred = s_Credential;

                if (mode == AuthMode.TokenCredential || mode == AuthMode.ClientCertificate)
                {
                    client = s_Clients.GetOrAdd(accountName, _ =>
                        new BlobServiceClient(new Uri(OnlineStoragePath(accountName)), cred));
                    return true;
                }
            }

            // Reached in both NotConfigured and Sas mode; SAS access exists only per container,
            // through GetContainerClient.
            client = null;
            return false;
        }

        internal static BlobContainerClient GetContainerClient(string accountName, string containerName)
        {
            if (string.IsNullOrEmpty(accountName)) throw new ArgumentNullException(nameof(accountName));
            if (string.IsNullOrEmpty(containerName)) throw new ArgumentNullException(nameof(containerName));

            AuthMode mode;
            Func<string, string, string?>? sasProvider;
            TokenCredential? cred;
            lock (s_Lock)
            {
                mode = s_Mode;
                sasProvider = s_SasProvider;
                cred = s_Credential;

                // Uses the same cache as TryGetBlobServiceClient, so both hand out containers from
                // one client per account.
                if (mode == AuthMode.TokenCredential || mode == AuthMode.ClientCertificate)
                    return s_Clients.GetOrAdd(accountName, _ =>
                            new BlobServiceClient(new Uri(OnlineStoragePath(accountName)), cred))
                        .GetBlobContainerClient(containerName);
            }

            // SAS container clients are never cached. The provider runs on every call, so each
            // returned client carries the token supplied at that moment.
            if (mode == AuthMode.Sas)
            {
                // Cannot be null here: ConfigureSas rejects null and sets the mode and provider
                // under the same lock.
                string sas = sasProvider!(accountName, containerName);
                if (string.IsNullOrEmpty(sas))
                    throw new InvalidOperationException(
                        $"AzureStorageConfig.ConfigureSas's provider returned a null/empty SAS for account '{accountName}/{containerName}'.");
                // Tokens with or without the leading "?" both work, so "?sv=x" and "sv=x" each end
                // up with exactly one "?" in the URI.
                string token = sas.StartsWith("?", StringComparison.Ordinal)
                    ? sas.Substring(1)
                    : sas;
                Uri uri = new Uri(OnlineStoragePath(accountName) + "/" + containerName + "?" + token);
                return new BlobContainerClient(uri);
            }

            // Only NotConfigured reaches this point; every other mode has already returned.
            throw new InvalidOperationException("AzureStorageConfig is in NotConfigured mode.");
        }

        /// <summary>
        /// Blob service endpoint of an account; <c>{0}</c> stands for the account name. The
        /// default is the public cloud; an emulator or another cloud is set here.
        /// </summary>
        public static string BlobEndpointFormat { get; set; } = "https://{0}.blob.core.windows.net";

        /// <summary>Blob service endpoint of <paramref name="accountName"/>, without a trailing slash.</summary>
        public static string OnlineStoragePath(string accountName)
            => string.Format(BlobEndpointFormat, accountName).TrimEnd('/');
    }
}
