extern alias MiviTo;

using System;
using System.Collections.Generic;
using System.Diagnostics;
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
                Assert.True(MiviTo::NorreVik.CacheFile.h(Path.Combine(folder, CacheFile.GetJsonFileName(false)), written, out string error), error);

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

        [Fact]
        public void LoggerAppendsEachMessageAsALineOfItsFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log");
            try
            {
                MiviTo::MiviTo.Logger.Initialize(path);
                MiviTo::MiviTo.Logger.Write("first", EventLogEntryType.Information, 15);
                MiviTo::MiviTo.Logger.Write("second", EventLogEntryType.Warning, 16);

                string[] lines = File.ReadAllLines(path);
                Assert.EndsWith("\tfirst", lines[0]);
                Assert.EndsWith("\tsecond", lines[lines.Length - 1]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
