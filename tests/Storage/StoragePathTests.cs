using ValnoTix.Storage;
using Xunit;

namespace ValnoTix.Tests.Storage
{
    public class StoragePathTests
    {
        [Fact]
        public void UncAndAzurePathsCombineSplitAndParseWithTheirOwnSeparators()
        {
            Assert.Equal("azure://acct/cont/a/b", StoragePath.Combine("azure://acct/cont/", "a\\", "", "/b"));
            Assert.Equal("\\\\srv\\share\\a\\b", StoragePath.Combine("\\\\srv\\share", "a/b"));

            // The directory name never cuts into the Azure scheme.
            Assert.Equal("azure://acct/cont", StoragePath.GetDirectoryName("azure://acct/cont/x.txt"));
            Assert.Equal("azure://acct", StoragePath.GetDirectoryName("azure://acct"));
            Assert.Equal("\\\\srv\\share", StoragePath.GetDirectoryName("\\\\srv\\share\\x.txt"));

            Assert.True(StoragePath.IsFullPath("azure://a/b"));
            Assert.True(StoragePath.IsFullPath("\\\\srv\\share"));
            Assert.True(StoragePath.IsFullPath("C:/x"));
            Assert.False(StoragePath.IsFullPath("share\\x"));

            Assert.True(StoragePath.TryMakeRelative("\\\\srv\\App", "\\\\SRV/app\\x\\y", out string relative));
            Assert.Equal("x\\y", relative);
            Assert.False(StoragePath.TryMakeRelative("\\\\srv\\app", "\\\\srv\\apples", out _));

            AzureBlobPath path = AzureBlobPath.Parse("azure://acct/cont\\dir/f.txt");
            Assert.Equal("acct", path.Account);
            Assert.Equal("cont", path.Container);
            Assert.Equal("dir/f.txt", path.BlobPath);
        }
    }
}
