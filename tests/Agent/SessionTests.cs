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
    }
}
