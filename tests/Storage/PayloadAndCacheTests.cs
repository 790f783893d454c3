using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValnoTix.Storage;
using ValnoTix.Storage.Security;
using Xunit;

namespace ValnoTix.Tests.Storage
{
    public class PayloadAndCacheTests
    {
        [Fact]
        public void SasAndCertificateSettingsRoundTripThroughThePayloadAndTheSeparatorAndTruncatedPayloadsAreRejected()
        {
            var settings = new AzureConfigBlob.AzureSettings
            {
                Mode = AzureConfigBlob.AuthMode.Sas,
                StorageAccount = "acct",
                MachineGroupsContainer = "mg",
                PublishingContainer = "pub",
                ContentContainer = "con",
                InventoryContainer = "inv",
                MachineGroupsSas = "sv=1&sig=a",
                PublishingSas = "sv=1&sig=b",
                ContentSas = "sv=1&sig=c",
                InventorySas = "sv=1&sig=d"
            };

            string packed = AzureConfigBlob.Pack(settings);
            Assert.True(AzureConfigBlob.LooksLikeAzureBlob(packed));
            AzureConfigBlob.AzureSettings back = AzureConfigBlob.Unpack(packed);
            Assert.Equal(AzureConfigBlob.AuthMode.Sas, back.Mode);
            Assert.Equal("sv=1&sig=d", back.InventorySas);
            Assert.Null(back.TenantId);

            settings.Mode = AzureConfigBlob.AuthMode.Certificate;
            settings.TenantId = "t";
            settings.ClientId = "c";
            settings.CertThumbprint = "AB";
            packed = AzureConfigBlob.Pack(settings);
            Assert.Equal("AB", AzureConfigBlob.Unpack(packed).CertThumbprint);

            Assert.False(AzureConfigBlob.TryUnpack(packed.Substring(0, packed.LastIndexOf('\u001F')), out _));
            settings.ClientId = "c\u001Fx";
            Assert.Throws<FormatException>(() => AzureConfigBlob.Pack(settings));
        }

        [Fact]
        public void CertificateBundleRoundTripsPfxAndPassword()
        {
            byte[] pfx = { 1, 2, 3, 0x1F, 255 };
            string packed = CertificateBundle.Pack(pfx, "pä$$");

            Assert.True(CertificateBundle.LooksLikeBundle(packed));
            Assert.True(CertificateBundle.TryParsePlaintext(packed, out CertificateBundle bundle, out string error), error);
            Assert.Equal(pfx, bundle.PfxBytes);
            Assert.Equal("pä$$", bundle.Password);
            Assert.False(CertificateBundle.TryParsePlaintext("CERTBUNDLE\u001Fv1\u001F!!", out _, out error));
            Assert.NotNull(error);
        }

        [Fact]
        public void TokenCipherDecryptsTripleDesPayloadsAndRejectsGarbage()
        {
            Assert.Equal("payload", TokenCipher.DecryptBase64Payload(PayloadCipher.Encrypt("payload")));
            Assert.Null(TokenCipher.DecryptBase64Payload("not base64!"));
        }

        [Fact]
        public void ContentCacheRoundTripsAndRefusesNewerSchemas()
        {
            string path = Path.GetTempFileName();
            try
            {
                var file = new SharedContentCacheFile
                {
                    WrittenUtc = DateTime.UtcNow,
                    ContentShare = "\\\\srv\\content",
                    Items = new List<SharedContentCacheItem> { new SharedContentCacheItem() }
                };
                using (FileStream stream = File.Create(path))
                {
                    SharedContentCacheLoader.WriteToStream(file, stream);
                }

                Assert.True(SharedContentCacheLoader.TryLoad(path, out SharedContentCacheFile loaded, out string reason), reason);
                Assert.Equal("\\\\srv\\content", loaded.ContentShare);
                Assert.Single(loaded.Items);
                Assert.Equal("\\\\srv\\content\\Cache\\ContentCache", SharedContentCacheFile.GetFallbackPath("\\\\srv\\content"));

                File.WriteAllText(path, "{\"schemaVersion\":2}");
                Assert.False(SharedContentCacheLoader.TryLoad(path, out loaded, out reason));
                Assert.Null(loaded);
                Assert.Contains("schema version 2", reason);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
    /// <summary>
    /// The command-file payload format that TokenCipher reads (TripleDES-ECB under the MD5 of its
    /// passphrase, Base64), for writing test command files.
    /// </summary>
    internal static class PayloadCipher
    {
        internal static string Encrypt(string text)
        {
            byte[] key;
            using (MD5 md5 = MD5.Create())
            {
                key = md5.ComputeHash(Encoding.UTF8.GetBytes("<encryption-passphrase>"));
            }

            using (TripleDES des = TripleDES.Create())
            {
                des.Key = key;
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }
    }
}
