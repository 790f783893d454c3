/*
 * Converts a set of Azure storage settings to and from one clear-text string made of
 * separator-delimited fields. Pack checks the five shared fields and the fields for the chosen
 * mode, then joins a fixed header (prefix, version, mode tag) with the values in a fixed slot
 * order. Unpack splits the string, checks the header and the exact field count for the mode,
 * rebuilds the struct and runs the same checks, so a string made by Pack can be read back.
 * TryUnpack turns any failure into false, and LooksLikeAzureBlob checks only the header.
 */
using System;

namespace ValnoTix.Storage.Security
{
    public static class AzureConfigBlob
    {
        public const string Prefix = "AZURE";
        public const string Version = "v1";

        /// <summary>Storage-mode value that selects the Azure backend; compared ignoring case.</summary>
        public const string ModeAzure = "Azure";

        /// <summary>
        /// Join, Unpack's Split and the LooksLikeAzureBlob header check all use this character, so
        /// changing it makes strings packed earlier unreadable.
        /// </summary>
        private const char Sep = '\u001F';

        // Clear-text format:
        //   AZURE|v1|MODE|<fields…>
        //
        // MODE=CERT (11 fields total):
        //   AZURE|v1|CERT|<acct>|<machineGroups>|<publishing>|<content>|<inventory>|<tenantId>|<clientId>|<thumbprint>
        //
        // MODE=SAS  (12 fields total):
        //   AZURE|v1|SAS|<acct>|<machineGroups>|<publishing>|<content>|<inventory>|<sasMG>|<sasPub>|<sasCon>|<sasInv>
        //
        // Separator: U+001F (Unit Separator). Rare in URLs, GUIDs, thumbprints.

        public enum AuthMode { Certificate = 1, Sas = 2 }

        /// <summary>
        /// A mutable struct that holds both sets of credential fields, though only the set matching
        /// Mode is used; Unpack leaves the other set null and Pack ignores it.
        /// </summary>
        public struct AzureSettings
        {
            public AuthMode Mode;
            public string StorageAccount;
            public string MachineGroupsContainer;
            public string PublishingContainer;
            public string ContentContainer;
            public string InventoryContainer;

            // CERT mode fields
            public string TenantId;
            public string ClientId;
            public string CertThumbprint;

            // SAS mode fields
            public string MachineGroupsSas;
            public string PublishingSas;
            public string ContentSas;
            public string InventorySas;
        }

        /// <summary>
        /// Validate runs before the mode switch, so an empty shared field raises FormatException
        /// even when Mode is unknown; only a valid but unknown Mode reaches the ArgumentException.
        /// </summary>
        public static string Pack(AzureSettings s)
        {
            Validate(s);

            switch (s.Mode)
            {
                case AuthMode.Certificate:
                    Reject(s.TenantId, "TenantId");
                    Reject(s.ClientId, "ClientId");
                    Reject(s.CertThumbprint, "CertThumbprint");
                    // The argument order fixes the slot indices that Unpack reads, so both methods
                    // must change together.
                    return Join(
                        Prefix, Version, "CERT",
                        s.StorageAccount, s.MachineGroupsContainer, s.PublishingContainer,
                        s.ContentContainer, s.InventoryContainer,
                        s.TenantId, s.ClientId, NormalizeThumbprint(s.CertThumbprint));

                case AuthMode.Sas:
                    Reject(s.MachineGroupsSas, "MachineGroupsSas");
                    Reject(s.PublishingSas,    "PublishingSas");
                    Reject(s.ContentSas,       "ContentSas");
                    Reject(s.InventorySas,     "InventorySas");
                    return Join(
                        Prefix, Version, "SAS",
                        s.StorageAccount, s.MachineGroupsContainer, s.PublishingContainer,
                        s.ContentContainer, s.InventoryContainer,
                        s.MachineGroupsSas, s.PublishingSas, s.ContentSas, s.InventorySas);

                default:
                    throw new ArgumentException("Unknown AuthMode: " + s.Mode, nameof(s));
            }
        }

        /// <summary>
        /// Throws FormatException on every structural problem: a null or empty string, a bad
        /// header, a wrong field count, or an empty or separator-containing value.
        /// </summary>
        public static AzureSettings Unpack(string cleartext)
        {
            if (string.IsNullOrEmpty(cleartext))
                throw new FormatException("AZURE blob: empty input.");

            var parts = cleartext.Split(Sep);
            // Three fields are the minimum that can hold the header; the exact count for each mode
            // is checked once the mode is known.
            if (parts.Length < 3)
                throw new FormatException("AZURE blob: too few fields (" + parts.Length + ").");

            if (!string.Equals(parts[0], Prefix, StringComparison.Ordinal))
                throw new FormatException("AZURE blob: bad prefix.");

            if (!string.Equals(parts[1], Version, StringComparison.Ordinal))
                throw new FormatException("AZURE blob: unsupported version '" + parts[1]);

            string mode = parts[2];

            // The prefix and version must match case exactly, but the mode tag is matched ignoring
            // case, so "cert" is also accepted.
            if (string.Equals(mode, "CERT", StringComparison.OrdinalIgnoreCase))
            {
                // 11 is 3 header fields plus 5 shared plus 3 certificate fields. A value holding
                // the separator adds fields, so it fails here before Reject sees it.
                if (parts.Length != 11)
                    throw new FormatException("AZURE CERT blob: expected 11 fields, got " + parts.Length + ".");

                // The thumbprint is normalized before Reject runs, so "AB-CD" is stored as "ABCD".
                var s = new AzureSettings
                {
                    Mode                  = AuthMode.Certificate,
                    StorageAccount        = parts[3],
                    MachineGroupsContainer= parts[4],
                    PublishingContainer   = parts[5],
                    ContentContainer      = parts[6],
                    InventoryContainer    = parts[7],
                    TenantId              = parts[8],
                    ClientId              = parts[9],
                    CertThumbprint        = NormalizeThumbprint(parts[10])
                };

                Validate(s);
                Reject(s.TenantId,       "TenantId");
                Reject(s.ClientId,       "ClientId");
                Reject(s.CertThumbprint, "CertThumbprint");
                return s;
            }

            if (string.Equals(mode, "SAS", StringComparison.OrdinalIgnoreCase))
            {
                // 12 is 3 header fields plus 5 shared plus 4 SAS fields.
                if (parts.Length != 12)
                    throw new FormatException("AZURE SAS blob: expected 12 fields, got " + parts.Length + ".");

                var s = new AzureSettings
                {
                    Mode                  = AuthMode.Sas,
                    StorageAccount        = parts[3],
                    MachineGroupsContainer= parts[4],
                    PublishingContainer   = parts[5],
                    ContentContainer      = parts[6],
                    InventoryContainer    = parts[7],
                    MachineGroupsSas      = parts[8],
                    PublishingSas         = parts[9],
                    ContentSas            = parts[10],
                    InventorySas          = parts[11]
                };

                Validate(s);
                Reject(s.MachineGroupsSas, "MachineGroupsSas");
                Reject(s.PublishingSas,    "PublishingSas");
                Reject(s.ContentSas,       "ContentSas");
                Reject(s.InventorySas,     "InventorySas");
                return s;
            }

            throw new FormatException("AZURE blob: unknown Mode '" + mode);
        }

        /// <summary>
        /// The catch takes every exception, including those from null input. On failure, settings
        /// is default, with Mode 0, which matches no AuthMode member.
        /// </summary>
        public static bool TryUnpack(string cleartext, out AzureSettings settings)
        {
            try { settings = Unpack(cleartext); return true; }
            catch { settings = default(AzureSettings); return false; }
        }

        /// <summary>
        /// A cheap routing test: true for "AZURE", Sep, "v1", Sep at the start, even if the rest
        /// would fail Unpack.
        /// </summary>
        public static bool LooksLikeAzureBlob(string cleartext)
        {
            return !string.IsNullOrEmpty(cleartext)
                && cleartext.StartsWith(Prefix + Sep + Version + Sep, StringComparison.Ordinal);
        }

        /// <summary>
        /// Covers the account and container fields that both modes need; Pack and Unpack call it
        /// before their mode-specific checks.
        /// </summary>
        private static void Validate(AzureSettings a)
        {
            Reject(a.StorageAccount,         "StorageAccount");
            Reject(a.MachineGroupsContainer, "MachineGroupsContainer");
            Reject(a.PublishingContainer,    "PublishingContainer");
            Reject(a.ContentContainer,       "ContentContainer");
            Reject(a.InventoryContainer,     "InventoryContainer");
        }

        /// <summary>
        /// Null, empty and whitespace-only values all fail, so every packed slot holds visible
        /// text.
        /// </summary>
        private static void Reject(string v, string name)
        {
            if (string.IsNullOrWhiteSpace(v))
                throw new FormatException("AZURE blob: " + name + " is empty.");
            // Disallow the separator inside values — would shift the slot indices.
            if (v.IndexOf(Sep) >= 0)
                throw new FormatException("AZURE blob: '" + name + "' contains '|' delimiter.");
        }

        /// <summary>
        /// Strips colons, dashes and spaces, so "AB:CD 12" becomes "ABCD12". Null or empty is
        /// returned unchanged, so Reject reports it as empty.
        /// </summary>
        private static string NormalizeThumbprint(string t)
        {
            if (string.IsNullOrEmpty(t)) return t;
            return t.Replace(":", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
        }

        /// <summary>
        /// params lets each call list the slots in order, and the output has one field per
        /// argument.
        /// </summary>
        private static string Join(params string[] parts) { return string.Join(Sep.ToString(), parts); }
    }
}
