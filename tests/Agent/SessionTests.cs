using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NorreVik;
using Xunit;

namespace ValnoTix.Tests.Agent
{
    public class SessionTests
    {
        [Fact]
        public void LogonWorkReleasesItsSessionIdEvenWhenTheWindowsCallsFail()
        {
            lock (global::NorreVik.NorreVik.ActiveSessionIds)
                global::NorreVik.NorreVik.ActiveSessionIds.Add(7);

            AppAttachManager.ProcessUserSession(@"CONTOSO\anna", 7, true, false, true, false, false);

            Assert.DoesNotContain(7, global::NorreVik.NorreVik.ActiveSessionIds);
        }

        [Fact]
        public void RulesFileFillsTheRecordsAndAMissingFileKeepsThem()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new[]
            {
                new SessionRecord { Title = "MSIX", Notes = "Contoso.App_1.0.0.0_x64__abc", Tags = new List<string> { "Sales" } },
                new SessionRecord { Title = "AppV", Mode = "pkg", Path = "ver" },
            }));
            try
            {
                Assert.True(AppAttachManager.TryLoadRules(path));
                Assert.Equal(2, SessionState.Records.Count);
                Assert.Equal("Contoso.App_1.0.0.0_x64__abc", PendingState.Queue[0].Notes);
                Assert.Equal("Sales", PendingState.Queue[0].Tags[0]);

                Assert.False(AppAttachManager.TryLoadRules(path + ".missing"));
                Assert.Equal(2, SessionState.Records.Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WrittenGroupCacheIsTheFileTheReaderLoads()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                var cache = new CacheFile { Groups = new List<CachedGroup> { new CachedGroup { Id = "S-1-5-21-1-2-3-1101" } } };
                Assert.True(CacheFile.h(Path.Combine(folder, CacheFile.GetJsonFileName(true)), cache, out string error), error);

                Assert.True(CacheFile.TryLoadCache(folder, true, out CacheFile loaded, out string warn), warn);
                Assert.Equal("S-1-5-21-1-2-3-1101", loaded.Groups[0].Id);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
