extern alias MiviTo;

using System;
using System.Collections.Generic;
using System.IO;
using NorreVik;
using Xunit;

namespace ValnoTix.Tests.MiviTo
{
    public class GroupCacheTests
    {
        [Fact]
        public void CacheWrittenByMiviToIsReadByTheAgentWithSchemaAndTimeStamped()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                DateTime before = DateTime.UtcNow.AddSeconds(-1);
                var written = new MiviTo::NorreVik.CacheFile
                {
                    SchemaVersion = 0,
                    Groups = new List<MiviTo::NorreVik.CachedGroup> { new MiviTo::NorreVik.CachedGroup { Id = "6f1c2d3e-4b5a-4c6d-8e7f-9a0b1c2d3e4f" } },
                };
                Assert.True(MiviTo::NorreVik.CacheFile.TryWriteJsonCache(Path.Combine(folder, CacheFile.GetJsonFileName(false)), written, out string error), error);

                Assert.True(CacheFile.TryLoadCache(folder, false, out CacheFile loaded, out string warn), warn);
                Assert.Equal("6f1c2d3e-4b5a-4c6d-8e7f-9a0b1c2d3e4f", loaded.Groups[0].Id);
                Assert.Equal(CacheFile.CurrentSchemaVersion, loaded.SchemaVersion);
                Assert.InRange(loaded.WrittenUtc, before, DateTime.UtcNow);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
