using System;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using ValnoTix.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValnoTix.Tests
{
    /// <summary>
    /// The Azurite blob emulator that .ci/run starts on loopback, and its documented development
    /// account. Points the storage library's endpoint setting at it.
    /// </summary>
    internal static class Azurite
    {
        public const string Account = "devstoreaccount1";
        public const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        public const string EndpointFormat = "http://127.0.0.1:10000/{0}";

        public static BlobServiceClient Service =>
            new BlobServiceClient(new Uri(string.Format(EndpointFormat, Account)), new StorageSharedKeyCredential(Account, Key));

        /// <summary>Creates a fresh container and returns its name.</summary>
        public static string NewContainer()
        {
            string name = "t" + Guid.NewGuid().ToString("N");
            Service.CreateBlobContainer(name);
            return name;
        }

        /// <summary>Configures the library in SAS mode with container SAS tokens signed by the account key.</summary>
        public static void ConfigureSas()
        {
            AzureStorageConfig.BlobEndpointFormat = EndpointFormat;
            AzureStorageConfig.ConfigureSas((account, container) => "?" + ContainerSas(container));
        }

        /// <summary>A SAS token for one container of the development account, signed by its key.</summary>
        public static string ContainerSas(string container)
        {
            return new BlobSasBuilder(BlobContainerSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1))
            {
                BlobContainerName = container,
                Resource = "c"
            }.ToSasQueryParameters(new StorageSharedKeyCredential(Account, Key)).ToString();
        }
    }
}
