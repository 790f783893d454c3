using System;
using System.IO;
using Azure;
using Azure.Storage;
using Azure.Storage.Sas;
using ValnoTix.Storage;
using Xunit;

namespace ValnoTix.Tests.Storage
{
    public class ProbeTests
    {
        [Fact]
        public void SasProbeListsTheContainerAndClassifiesABadSignature()
        {
            AzureStorageConfig.BlobEndpointFormat = Azurite.EndpointFormat;
            string container = Azurite.NewContainer();
            string sas = new BlobSasBuilder(BlobContainerSasPermissions.List, DateTimeOffset.UtcNow.AddHours(1))
            {
                BlobContainerName = container,
                Resource = "c"
            }.ToSasQueryParameters(new StorageSharedKeyCredential(Azurite.Account, Azurite.Key)).ToString();

            Assert.True(AzureBlobProbe.TryProbeSas(Azurite.Account, container, "?" + sas, out string reason), reason);
            Assert.False(AzureBlobProbe.TryProbeSas(Azurite.Account, container, sas.Replace("sig=", "sig=A"), out reason));
            Assert.StartsWith("azure-auth-403", reason);
            Assert.False(AzureBlobProbe.TryProbeSas(Azurite.Account, container, "", out reason));
            Assert.Equal("missing-credentials", reason);
        }

        [Fact]
        public void DirectoryProbeTellsMissingFromFailed()
        {
            Assert.True(StorageDiagnostics.TryDirectoryExists(Path.GetTempPath(), out string reason));
            Assert.False(StorageDiagnostics.TryDirectoryExists(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), out reason));
            Assert.Null(reason);

            AzureStorageConfig.Reset();
            Assert.False(StorageDiagnostics.TryDirectoryExists("azure://acct/cont/dir", out reason));
            Assert.StartsWith("Unexpected System.InvalidOperationException", reason);
        }

        [Fact]
        public void ContainerListingNeedsATokenOrCertificateMode()
        {
            Azurite.ConfigureSas();
            Assert.False(AzureContainerDirectory.CanListOrCreate);
            Assert.Empty(AzureContainerDirectory.ListContainerNamesAsync(Azurite.Account).Result);
        }

        [Fact]
        public void AuthFailuresAreFoundInTheExceptionChain()
        {
            Assert.True(AzureAuthFailureDetector.IsAzureAuthFailure(new IOException("x", new RequestFailedException(403, "denied"))));
            Assert.True(AzureAuthFailureDetector.IsAzureAuthFailure(new RequestFailedException(400, "bad", "InvalidAuthenticationInfo", null)));
            Assert.False(AzureAuthFailureDetector.IsAzureAuthFailure(new RequestFailedException(404, "missing")));
            Assert.False(AzureAuthFailureDetector.IsAzureAuthFailure(null));
        }
    }
}
