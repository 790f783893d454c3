using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValnoTix.Storage.Security
{
    /// <summary>
    /// Clear-text payload carrying a client PFX (private key + public cert)
    /// and its PKCS#12 password.
    /// </summary>
    public struct CertificateBundle
    {
        public const string Prefix = "CERTBUNDLE";
        public const string Version = "v1";

        /// <summary>Raw PFX bytes (private key + public cert + chain).</summary>
        public byte[] PfxBytes;

        /// <summary>PKCS#12 password (UTF-8 encoded on the wire). May be empty.</summary>
        public string Password;

        /// <summary>Pack PFX + password into a single-line clear-text payload.</summary>
        public static string Pack(byte[] pfxBytes, string password)
        {
            if (pfxBytes == null || pfxBytes.Length == 0)
                throw new ArgumentException("PFX bytes are required.", nameof(pfxBytes));

            string pwd = password ?? string.Empty;
            string pfxB64 = Convert.ToBase64String(pfxBytes);
            // Base64 output never contains U+001F, so any password or PFX content can be carried
            // without shifting fields.
            string pwdB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(pwd)); // empty string -> ""

            // Four fields: prefix, version, PFX, password. An empty password leaves an empty
            // fourth field after the last separator.
            return Prefix + "\u001F" + Version + "\u001F" + pfxB64 + "\u001F" + pwdB64;
        }

        /// <summary>True if the clear-text payload begins with the bundle header.</summary>
        public static bool LooksLikeBundle(string plaintext)
        {
            return !string.IsNullOrEmpty(plaintext)
                && plaintext.StartsWith(Prefix + "\u001F" + Version + "\u001F", StringComparison.Ordinal);
        }

        /// <summary>Parse a packed bundle. Returns false on any structural failure.</summary>
        public static bool TryParsePlaintext(string plaintext, out CertificateBundle bundle, out string error)
        {
            // Outputs are set first, so every false return leaves a default bundle, and error
            // stays null only on success.
            bundle = default(CertificateBundle);
            error = null;

            if (string.IsNullOrEmpty(plaintext))
            {
                error = "Bundle payload empty.";
                return false;
            }

            // Split keeps a trailing empty entry, so a bundle with an empty password still yields
            // exactly four parts.
            string[] parts = plaintext.Split(new[] { (char)0x1F });
            if (parts.Length != 4)
            {
                error = "Bundle expected 4 fields, got " + parts.Length + ".";
                return false;
            }
            if (!string.Equals(parts[0], Prefix, StringComparison.Ordinal))
            {
                error = "Bundle prefix mismatch.";
                return false;
            }
            if (!string.Equals(parts[1], Version, StringComparison.Ordinal))
            {
                error = "Unsupported bundle version '" + parts[1];
                return false;
            }

            byte[] pfx;
            try { pfx = Convert.FromBase64String(parts[2]); }
            catch (FormatException ex) { error = "Bundle PFX base64 invalid: " + ex.Message; return false; }
            // Decoding an empty field gives a zero-length array rather than an exception, so that
            // case is caught here.
            if (pfx == null || pfx.Length == 0)
            {
                error = "Bundle PFX empty.";
                return false;
            }

            string pwd;
            try
            {
                byte[] pwdBytes = Convert.FromBase64String(parts[3]);
                // A zero-length decode means an empty password, never null.
                pwd = pwdBytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(pwdBytes);
            }
            catch (FormatException ex) { error = "Bundle password base64 invalid: " + ex.Message; return false; }

            bundle = new CertificateBundle { PfxBytes = pfx, Password = pwd };
            return true;
        }
    }

    /// <summary>
    /// Install of a PFX into <c>LocalMachine\My</c>.
    /// </summary>
    public static class CertificateInstaller
    {
        /// <summary>
        /// Import the bundle's PFX into LocalMachine\My.
        /// </summary>
        /// <remarks>
        /// Failures populate <paramref name="failureReason"/> and return false
        /// so the caller can surface a meaningful prompt to the user without
        /// propagating exceptions into the UI thread.
        /// </remarks>
        public static bool TryInstallToLocalMachineMy(
            CertificateBundle bundle,
            out string thumbprint,
            out string failureReason)
        {
            thumbprint = null;
            failureReason = null;

            // Checked before parsing so that a default bundle fails with a clear reason instead of
            // a constructor exception.
            if (bundle.PfxBytes == null || bundle.PfxBytes.Length == 0)
            {
                failureReason = "Bundle has no PFX bytes.";
                return false;
            }

            X509Certificate2 cert = null;
            try
            {
                try
                {
                    // PersistKeySet keeps the private key after this object is released, so the
                    // certificate added to the store keeps a usable key.
                    cert = new X509Certificate2(
                        bundle.PfxBytes,
                        bundle.Password ?? string.Empty,
                        X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet);
                }
                catch (Exception ex)
                {
                    failureReason = "Failed to parse PFX: " + ex.Message;
                    return false;
                }

                try
                {
                    using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                    {
                        // Writing to the machine store can fail without sufficient rights. That
                        // ends up in failureReason through the catch below.
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(cert);
                    }
                }
                catch (Exception ex)
                {
                    failureReason = "Failed to add cert to LocalMachine\\My: " + ex.Message;
                    return false;
                }

                // The thumbprint is read before the finally block resets the object.
                thumbprint = cert.Thumbprint;
                return true;
            }
            finally
            {
                if (cert != null)
                {
                    // Reset releases only this in-memory object. Cleanup errors are ignored so
                    // they cannot replace the result already chosen.
                    try { cert.Reset(); }
                    catch { }
                }
            }
        }
    }
}
