using System;
using System.IO;
using System.Linq;
using System.Text;
using ValnoTix.Storage;
using Xunit;

namespace ValnoTix.Tests.Storage
{
    public class StorageProviderTests
    {
        [Fact]
        public void FolderPathsRouteToTheFileSystemAndDoEveryFileOperation()
        {
            string root = Path.Combine(Path.GetTempPath(), "vt-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.Same(UncStorageProvider.Instance, StorageProvider.ForPath(root));
                ExerciseProvider(root);
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        [Fact]
        public void AzurePathsRouteToBlobStorageAndDoEveryFileOperation()
        {
            Azurite.ConfigureSas();
            string root = "azure://" + Azurite.Account + "/" + Azurite.NewContainer();

            Assert.Same(AzureBlobStorageProvider.Instance, StorageProvider.ForPath(root));
            ExerciseProvider(root);
        }

        [Fact]
        public void UnconfiguredAzureStorageRefusesBlobAccess()
        {
            AzureStorageConfig.Reset();
            Assert.Throws<InvalidOperationException>(() => StorageProvider.ForPath("azure://acct/cont/a.txt").FileExists("azure://acct/cont/a.txt"));
        }

        private static void ExerciseProvider(string root)
        {
            IStorageProvider provider = StorageProvider.ForPath(root);
            string dir = StoragePath.Combine(root, "pkgs");
            string a = StoragePath.Combine(dir, "a.xml");
            string b = StoragePath.Combine(dir, "sub", "b.XML");
            string c = StoragePath.Combine(dir, "c.txt");

            Write(provider, a, "first");
            Write(provider, a, "second");
            Write(provider, b, "bee");
            Write(provider, c, "see");

            Assert.True(provider.FileExists(a));
            Assert.True(provider.DirectoryExists(dir));
            Assert.Equal("second", Read(provider, a));

            Assert.Equal(new[] { "a.xml" }, provider.EnumerateFiles(dir, "*.xml", false).Select(e => e.Name).ToArray());
            Assert.Equal(new[] { "a.xml", "b.XML" }, provider.EnumerateFiles(dir, "?.xml", true).Select(e => e.Name).OrderBy(n => n).ToArray());
            Assert.Equal(new[] { "sub" }, provider.EnumerateDirectories(dir).Select(e => e.Name).ToArray());
            Assert.Equal(6, provider.EnumerateFiles(dir, "a.xml", false).Single().Length);

            Assert.Throws<IOException>(() => provider.Copy(c, a, false));
            provider.Copy(c, a, true);
            Assert.Equal("see", Read(provider, a));

            provider.Delete(c);
            provider.Delete(c);
            Assert.False(provider.FileExists(c));

            provider.DeleteDirectory(dir);
            Assert.False(provider.FileExists(b));
            Assert.False(provider.DirectoryExists(dir));
        }

        private static void Write(IStorageProvider provider, string path, string text)
        {
            using (Stream stream = provider.OpenWrite(path))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string Read(IStorageProvider provider, string path)
        {
            using (StreamReader reader = new StreamReader(provider.OpenRead(path)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
