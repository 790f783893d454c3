using System.Security.Cryptography.X509Certificates;
using ValnoTix.Storage;
using ValnoTix.Storage.Security;

namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Shared state passed between wizard pages — the account, the chosen
    /// containers, the chosen auth mode and its creds.
    /// </summary>
    public sealed class AzureAdminWizardContext
    {
        public AzureAdminSession Session { get; set; }
        public string SignedInUsername { get; set; }

        public SubscriptionSummary Subscription { get; set; }
        public ResourceGroupSummary ResourceGroup { get; set; }
        public StorageAccountSummary StorageAccount { get; set; }
        public string MachineGroupsContainer { get; set; }
        public string PublishingContainer { get; set; }
        public string ContentContainer { get; set; }

        /// <summary>
        /// Controller → agent upload container name.
        /// Optional — empty disables the inventory path.
        /// </summary>
        public string InventoryContainer { get; set; }

        /// <summary>
        /// Chosen auth mode for the container clients.
        /// </summary>
        public AzureConfigBlob.AuthMode? AuthMode { get; set; }

        /// <summary>Entra tenant ID.</summary>
        public string TenantId { get; set; }

        /// <summary>App registration client ID.</summary>
        public string ClientId { get; set; }

        /// <summary>Graph objectId of the app registration.</summary>
        public string AppRegistrationObjectId { get; set; }

        /// <summary>App registration display name (for the review page).</summary>
        public string AppRegistrationDisplayName { get; set; }

        /// <summary>
        /// Certificate used to authenticate the app registration.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// IsComplete checks this thumbprint, not Certificate or PfxBytes, so a thumbprint alone
        /// satisfies the certificate requirement there.
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// PFX bytes of <see cref="Certificate"/> with its private key. Kept
        /// separate from the certificate object so a signing credential can
        /// be re-created at token-acquisition time. Null when only the
        /// thumbprint is known on this host.
        /// </summary>
        public byte[] PfxBytes { get; set; }

        /// <summary>Composed masked SAS for the machine-groups container. Null in token mode.</summary>
        public string ConfigSas { get; set; }

        /// <summary>Composed masked SAS for the publishing container. Null in token mode.</summary>
        public string ContentSas { get; set; }

        /// <summary>Composed masked SAS for the inventory container. Null in token mode.</summary>
        public string InventorySas { get; set; }

        /// <summary>
        /// True once an account and the three required container names are set. Each name must be
        /// non-empty, and null and "" are treated alike.
        /// </summary>
        public bool HasStorageSelection
        {
            get
            {
                return StorageAccount != null
                    && !string.IsNullOrEmpty(MachineGroupsContainer)
                    && !string.IsNullOrEmpty(PublishingContainer)
                    && !string.IsNullOrEmpty(ContentContainer)
                    // InventoryContainer is intentionally NOT required here:
                    // empty means agents have no inventory destination — same
                    // fail-soft posture as the legacy single storage-account.txt.
                    ;
            }
        }

        /// <summary>
        /// False until a storage selection and an auth mode both exist. After that, the fields
        /// required depend on which mode was chosen.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                if (!HasStorageSelection) return false;
                if (AuthMode == null) return false;

                // The Certificate branch requires the tenant, client ID and thumbprint, and no SAS
                // strings. Every other mode falls through and requires all three SAS strings,
                // including InventorySas, even though InventoryContainer itself is optional.
                if (AuthMode.Value == AzureConfigBlob.AuthMode.Certificate)
                {
                    return !string.IsNullOrEmpty(TenantId)
                        && !string.IsNullOrEmpty(ClientId)
                        && !string.IsNullOrEmpty(CertificateThumbprint);
                }
                // SasTokens:
                return !string.IsNullOrEmpty(ConfigSas)
                    && !string.IsNullOrEmpty(ContentSas)
                    && !string.IsNullOrEmpty(InventorySas);
            }
        }
    }
}
