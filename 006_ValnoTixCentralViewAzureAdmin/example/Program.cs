using System;
using System.Threading.Tasks;
using Azure.Storage;
using Azure.Storage.Blobs;
using ValnoTix.CentralView.AzureAdmin;
using ValnoTix.Storage;

namespace AzureAdminExample
{
    /// <summary>
    /// Seeds the config documents and runs the readiness check the way the admin console does, against
    /// a blob endpoint given as the first argument or VALNOTIX_BLOB_ENDPOINT ({0} = account), by
    /// default Azurite on 127.0.0.1:10000. Exit code 0 when the account is ready.
    /// </summary>
    internal static class Program
    {
        // Azurite's documented development account and its published, well-known key.
        private const string Account = "devstoreaccount1";
        private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        private static int Main(string[] args)
        {
            AzureStorageConfig.BlobEndpointFormat = args.Length > 0 ? args[0]
                : Environment.GetEnvironmentVariable("VALNOTIX_BLOB_ENDPOINT") ?? "http://127.0.0.1:10000/{0}";
            Console.WriteLine("Endpoint: " + AzureStorageConfig.OnlineStoragePath(Account));
            return RunAsync().GetAwaiter().GetResult() ? 0 : 1;
        }

        private static async Task<bool> RunAsync()
        {
            // Machine groups, publishing, content, inventory, CentralView.
            string[] c = { "machine-groups", "publishing", "content", "inventory", "centralview" };

            // The console creates the containers through ARM (StorageAccountService.EnsureContainersAsync);
            // the emulator has no ARM, so they are created on the blob endpoint with the same key.
            BlobServiceClient service = new BlobServiceClient(
                new Uri(AzureStorageConfig.OnlineStoragePath(Account)), new StorageSharedKeyCredential(Account, AccountKey));
            foreach (string name in c)
                await service.GetBlobContainerClient(name).CreateIfNotExistsAsync().ConfigureAwait(false);

            var seeded = await new ConfigBootstrapService()
                .SeedMissingAsync(Account, AccountKey, c[0], c[1]).ConfigureAwait(false);
            Console.WriteLine("Seeded (" + seeded.Count + "): " + string.Join(", ", seeded));

            StorageReadinessReport report = await new StorageReadinessService()
                .VerifyWithAccountKeyAsync(Account, AccountKey, c[0], c[1], c[2], c[3], c[4]).ConfigureAwait(false);
            Console.WriteLine("Missing containers (" + report.MissingContainers.Count + "): " + string.Join(", ", report.MissingContainers));
            Console.WriteLine("Missing blobs (" + report.MissingBlobs.Count + "): " + string.Join(", ", report.MissingBlobs));
            Console.WriteLine("IsReady: " + report.IsReady);
            return report.IsReady;
        }
    }
}
