using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace ValnoTix.CentralView.AzureAdmin
{
    /// <summary>
    /// Certificate generation, load, export and store helpers for the
    /// Azure wizard's "attach cert" page. Keeps the cert-handling logic out
    /// of the wizard pages so each page stays UI-shaped.
    /// </summary>
    public static class CertificateAttachService
    {
        /// <summary>
        /// Generates a 2048-bit RSA self-signed cert with the given
        /// subject name and validity window.
        /// </summary>
        /// <param name="subjectName">CN value.</param>
        /// <param name="validityYears">How many years the cert is valid for. Clamped to [1, 10].</param>
        public static X509Certificate2 GenerateSelfSignedCertificate(string subjectName, int validityYears)
        {
            // Whitespace-only names are rejected. Out-of-range years are clamped rather than
            // rejected, so 0 becomes 1 and 25 becomes 10.
            if (string.IsNullOrWhiteSpace(subjectName)) throw new ArgumentNullException("subjectName");
            if (validityYears < 1) validityYears = 1;
            if (validityYears > 10) validityYears = 10;

            // Ensure "CN=" prefix — X500DistinguishedName accepts "Foo=Bar"
            // so a missing CN prefix would yield weird issuer strings.
            if (!subjectName.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                subjectName = "CN=" + subjectName;

            // The key exists only inside this block. Everything that must outlive it is copied out
            // as PFX bytes below.
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest req = new CertificateRequest(
                    new X500DistinguishedName(subjectName),
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                // Declare the cert intended for client authentication.
                req.CertificateExtensions.Add(
                    new X509KeyUsageExtension(
                        X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment,
                        critical: false));

                // The EKU is marked critical and lists only client authentication, so verifiers
                // that honour it will refuse the cert for other purposes.
                req.CertificateExtensions.Add(
                    new X509EnhancedKeyUsageExtension(
                        new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") } // Client Authentication
                        , critical: true));

                req.CertificateExtensions.Add(
                    new X509SubjectKeyIdentifierExtension(req.PublicKey, critical: false));

                // The start time is backdated five minutes so a peer whose clock is slightly
                // behind still sees the cert as valid. The end is measured from that backdated
                // start, so 2 years gives now minus 5 minutes plus 2 years.
                DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
                DateTimeOffset notAfter = notBefore.AddYears(validityYears);

                // Marks the cert as not a CA, with no path-length constraint.
                req.CertificateExtensions.Add(
                    new X509BasicConstraintsExtension(false, false, 0, true));

                using (X509Certificate2 cert = req.CreateSelfSigned(notBefore, notAfter))
                {
                    // Re-import from PFX bytes so the returned certificate
                    // still HasPrivateKey=true after disposal of `rsa`.
                    byte[] pfxBytes = cert.Export(X509ContentType.Pfx, string.Empty);
                    // The cert is imported into the machine key set and persisted, so the private
                    // key outlives this process. The empty password matches the export above.
                    X509Certificate2 returned = new X509Certificate2(
                        pfxBytes,
                        string.Empty,
                        X509KeyStorageFlags.MachineKeySet
                            | X509KeyStorageFlags.Exportable
                            | X509KeyStorageFlags.PersistKeySet);
                    return returned;
                }
            }
        }

        /// <summary>
        /// Loads a certificate (+ private key) from a .pfx file. Password
        /// may be null or empty when the PFX wasn't password-protected.
        /// </summary>
        public static X509Certificate2 LoadFromPfx(string pfxPath, string password)
        {
            // The existence check gives a clear FileNotFoundException before any read. The file
            // can still vanish between this check and the read.
            if (string.IsNullOrEmpty(pfxPath)) throw new ArgumentNullException("pfxPath");
            if (!System.IO.File.Exists(pfxPath)) throw new System.IO.FileNotFoundException("PFX file not found.", pfxPath);

            byte[] bytes = System.IO.File.ReadAllBytes(pfxPath);
            // A null password is passed as "", so null and empty behave the same.
            string safePassword = password ?? string.Empty;
            return new X509Certificate2(
                bytes,
                safePassword,
                X509KeyStorageFlags.MachineKeySet
                    | X509KeyStorageFlags.Exportable
                    | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Exports the public key portion (DER-encoded .cer bytes). Does not
        /// carry the private key — safe to embed.
        /// </summary>
        public static byte[] ExportPublicDer(X509Certificate2 cert)
        {
            if (cert == null) throw new ArgumentNullException("cert");
            return cert.Export(X509ContentType.Cert);
        }

        /// <summary>
        /// Exports a cert + its private key as a .pfx to the given path,
        /// protected with the given password.
        /// </summary>
        public static void ExportPfx(X509Certificate2 cert, string pfxPath, string password)
        {
            if (cert == null) throw new ArgumentNullException("cert");
            if (string.IsNullOrEmpty(pfxPath)) throw new ArgumentNullException("pfxPath");
            if (!cert.HasPrivateKey)
                throw new InvalidOperationException("Cannot export PFX: certificate has no private key.");

            // A null password is exported as an empty-password PFX. Any existing file at the path
            // is overwritten.
            byte[] pfxBytes = cert.Export(X509ContentType.Pfx, password ?? string.Empty);
            System.IO.File.WriteAllBytes(pfxPath, pfxBytes);
        }

        /// <summary>
        /// Installs the cert + private key into
        /// Cert:\LocalMachine\My (admin only) — or falls back to
        /// CurrentUser\My when the host isn't elevated. Returns the
        /// StoreLocation actually persisted to.
        /// </summary>
        public static StoreLocation InstallToStore(X509Certificate2 cert)
        {
            if (cert == null) throw new ArgumentNullException("cert");
            if (!cert.HasPrivateKey)
                throw new InvalidOperationException("Cannot install cert: no private key attached.");

            // The store is chosen at call time, and the caller needs the returned value to know
            // which store was written.
            StoreLocation target = IsElevated()
                ? StoreLocation.LocalMachine
                : StoreLocation.CurrentUser;

            X509Store store = new X509Store(StoreName.My, target);
            try
            {
                // ReadWrite is required for the Remove and Add calls that follow.
                store.Open(OpenFlags.ReadWrite);

                // If a cert with the same thumbprint already exists,
                // remove it first so Add doesn't create a duplicate.
                foreach (X509Certificate2 existing in store.Certificates.Find(
                    X509FindType.FindByThumbprint, cert.Thumbprint, validOnly: false))
                {
                    store.Remove(existing);
                }

                // Close only runs on success, while the finally block always disposes the store,
                // including when Open, Remove or Add throws.
                store.Add(cert);
                store.Close();
                return target;
            }
            finally
            {
                store.Dispose();
            }
        }

        /// <summary>
        /// Enumerates certs with HasPrivateKey=true and NotAfter in the
        /// future, from CurrentUser\My and optionally LocalMachine\My.
        /// </summary>
        public static IReadOnlyList<X509Certificate2> EnumerateInstalledCerts(bool includeLocalMachine)
        {
            List<X509Certificate2> results = new List<X509Certificate2>();

            StoreLocation[] locations = includeLocalMachine
                ? new StoreLocation[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine }
                : new StoreLocation[] { StoreLocation.CurrentUser };

            // Each location is read independently, so a store that cannot be opened is skipped and
            // the other store's results are kept.
            foreach (StoreLocation loc in locations)
            {
                try
                {
                    using (X509Store store = new X509Store(StoreName.My, loc))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        foreach (X509Certificate2 cert in store.Certificates)
                        {
                            if (!cert.HasPrivateKey) continue;
                            // The expiry check uses local time, consistent with NotAfter being
                            // reported in local time. Certs with a private key that are still
                            // valid are kept.
                            if (cert.NotAfter < DateTime.Now) continue;
                            // Clone so the returned handle survives Close()
                            results.Add(new X509Certificate2(cert));
                        }
                        store.Close();
                    }
                }
                catch (System.Security.SecurityException) { }
                catch (System.Security.Cryptography.CryptographicException) { }
            }

            return results;
        }

        /// <summary>
        /// Any failure while reading the identity counts as not elevated, which sends installs to
        /// CurrentUser.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // If the identity API blows up (restricted context, etc.)
                // assume non-elevated — CurrentUser\My always accepts writes.
                return false;
            }
        }
    }
}
