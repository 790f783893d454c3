using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using ValnoTix.CentralView.AzureAdmin;
using ValnoTix.Storage;
using ValnoTix.Storage.Security;
using Xunit;

namespace ValnoTix.Tests.AzureAdmin
{
    public class AzureAdminTests
    {
        [Fact]
        public async Task SeedingCreatesTheMissingDocumentsOnceAndMakesTheAccountReady()
        {
            AzureStorageConfig.BlobEndpointFormat = Azurite.EndpointFormat;
            string mg = Azurite.NewContainer(), pub = Azurite.NewContainer(), con = Azurite.NewContainer();
            string inv = Azurite.NewContainer(), cv = Azurite.NewContainer();
            var readiness = new StorageReadinessService();

            StorageReadinessReport before = await readiness.VerifyWithAccountKeyAsync(Azurite.Account, Azurite.Key, mg, pub, con, inv, cv + "x");
            Assert.False(before.IsReady);
            Assert.Equal(new[] { cv + "x" }, before.MissingContainers.ToArray());
            Assert.NotEmpty(before.MissingBlobs);

            var seeding = new ConfigBootstrapService();
            var first = await seeding.SeedMissingAsync(Azurite.Account, Azurite.Key, mg, pub);
            Assert.Equal(9, first.Count);
            Assert.Empty(await seeding.SeedMissingAsync(Azurite.Account, Azurite.Key, mg, pub));

            StorageReadinessReport after = await readiness.VerifyWithAccountKeyAsync(Azurite.Account, Azurite.Key, mg, pub, con, inv, cv);
            Assert.True(after.IsReady);
            Assert.Empty(after.MissingBlobs);
        }

        [Fact]
        public void CertificateExportsAndReloadsWithItsKey()
        {
            // Mono 6.8 has no CertificateRequest, so GenerateSelfSignedCertificate cannot run here;
            // the export path is taken with a self-signed test certificate made by openssl.
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AzureAdmin", "data", "test-cert.pfx");
            var cert = CertificateAttachService.LoadFromPfx(source, "pw");
            Assert.True(cert.HasPrivateKey);
            Assert.Equal(cert.RawData, CertificateAttachService.ExportPublicDer(cert));

            string pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pfx");
            try
            {
                CertificateAttachService.ExportPfx(cert, pfx, "other");
                var loaded = CertificateAttachService.LoadFromPfx(pfx, "other");
                Assert.Equal(cert.Thumbprint, loaded.Thumbprint);
                Assert.True(loaded.HasPrivateKey);
                Assert.ThrowsAny<Exception>(() => CertificateAttachService.LoadFromPfx(pfx, "wrong"));
            }
            finally
            {
                File.Delete(pfx);
            }
        }

        [Fact]
        public void BootstrapConfiguresTokenModeOnlyForAnAzureBackend()
        {
            AzureStorageConfig.Reset();
            Assert.Equal(AzureBackendBootstrap.Result.NotApplicable, AzureBackendBootstrap.Initialize("unc", "acct", new FixedTokenSource(), out _));
            Assert.Equal(AzureStorageConfig.AuthMode.NotConfigured, AzureStorageConfig.Mode);

            Assert.Equal(AzureBackendBootstrap.Result.Misconfigured, AzureBackendBootstrap.Initialize("azure", "", new FixedTokenSource(), out string error));
            Assert.NotNull(error);
            Assert.Equal(AzureBackendBootstrap.Result.CredentialFailed, AzureBackendBootstrap.Initialize("AZURE", "acct", null, out _));

            Assert.Equal(AzureBackendBootstrap.Result.Ready, AzureBackendBootstrap.Initialize("Azure", "acct", new FixedTokenSource(), out error));
            Assert.Null(error);
            Assert.Equal(AzureStorageConfig.AuthMode.TokenCredential, AzureStorageConfig.Mode);
            Assert.True(AzureContainerDirectory.CanListOrCreate);
            AzureStorageConfig.Reset();
        }

        [Fact]
        public void WizardIsCompleteOnlyWithTheFieldsOfItsAuthMode()
        {
            var context = new AzureAdminWizardContext
            {
                StorageAccount = new StorageAccountSummary("acct", "westeurope", null),
                MachineGroupsContainer = "mg",
                PublishingContainer = "pub",
                ContentContainer = "con"
            };
            Assert.True(context.HasStorageSelection);
            Assert.False(context.IsComplete);

            context.AuthMode = AzureConfigBlob.AuthMode.Certificate;
            context.TenantId = "t";
            context.ClientId = "c";
            Assert.False(context.IsComplete);
            context.CertificateThumbprint = "AB";
            Assert.True(context.IsComplete);

            context.AuthMode = AzureConfigBlob.AuthMode.Sas;
            context.ConfigSas = "a";
            context.ContentSas = "b";
            Assert.False(context.IsComplete);
            context.InventorySas = "c";
            Assert.True(context.IsComplete);

            context.ContentContainer = "";
            Assert.False(context.IsComplete);
        }

        private sealed class FixedTokenSource : IStorageTokenSource
        {
            public Task<AccessToken> GetStorageTokenAsync(CancellationToken cancellationToken)
            {
                return Task.FromResult(new AccessToken("token", DateTimeOffset.UtcNow.AddHours(1)));
            }
        }
    }
}
