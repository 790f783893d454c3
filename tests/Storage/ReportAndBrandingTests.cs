using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ValnoTix.Storage;
using ValnoTix.Storage.Branding;
using ValnoTix.Storage.Reporting;
using Xunit;

namespace ValnoTix.Tests.Storage
{
    public class ReportAndBrandingTests
    {
        [Fact]
        public void ReportMergeOnAFolderKeepsTheFreshestRecordAndDropsExpiredOnes()
        {
            string root = Path.Combine(Path.GetTempPath(), "vt-" + Guid.NewGuid().ToString("N"));
            try
            {
                string file = UsageReportStore.GetCentralUserFilePath(root, null, "CONTOSO\\ann");
                Assert.Equal(root + "\\Report\\default\\Usage\\ann_report.jsonl", file);
                MergeTwiceAndCheck(file);
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ReportMergeOnBlobStorageWritesConditionally()
        {
            Azurite.ConfigureSas();
            string root = "azure://" + Azurite.Account + "/" + Azurite.NewContainer();
            string file = UsageReportStore.GetCentralUserFilePath(root, "grp", "ann");
            MergeTwiceAndCheck(file);

            string etag = AzureBlobStorageProvider.Instance.GetInfo(file).ETag;
            Assert.False(AzureBlobStorageProvider.Instance.TryWriteConditional(file, new byte[0], null));
            Assert.True(AzureBlobStorageProvider.Instance.TryWriteConditional(file, new byte[0], etag));
            Assert.False(AzureBlobStorageProvider.Instance.TryWriteConditional(file, new byte[0], etag));
        }

        private static void MergeTwiceAndCheck(string file)
        {
            DateTime now = DateTime.UtcNow;
            UsageReportStore.MergeAppend(file, new[]
            {
                new UsageReportRecord { Id = "a", StartTimeUtc = now.AddHours(-2), ExecutableName = "old.exe" },
                new UsageReportRecord { Id = "b", StartTimeUtc = now.AddHours(-1) },
                new UsageReportRecord { Id = "x", StartTimeUtc = now.AddDays(-30) }
            }, 7);
            UsageReportStore.MergeAppend(file, new[]
            {
                new UsageReportRecord { Id = "a", StartTimeUtc = now, ExecutableName = "new.exe" },
                new UsageReportRecord { Id = "b", StartTimeUtc = now.AddHours(-3) }
            }, 7);

            IStorageProvider provider = StorageProvider.ForPath(file);
            List<UsageReportRecord> records;
            using (Stream stream = provider.OpenRead(file))
            {
                records = UsageReportStore.ReadRecords<UsageReportRecord>(stream);
            }

            Assert.Equal(new[] { "b", "a" }, records.Select(r => r.Id).ToArray());
            Assert.Equal("new.exe", records[1].ExecutableName);
            Assert.False(UsageReportStore.PruneOldEntries(file, 7));
        }

        [Fact]
        public void BrandingParsesColorsAndLogoAndDarkensALightGradient()
        {
            byte[] png = Png(64, 64);
            string xml = "<Branding><BackgroundColor>#ffffff</BackgroundColor><TextColor>bogus</TextColor>"
                + "<ShowLogoCircle>true</ShowLogoCircle><LogoPng>" + Convert.ToBase64String(png) + "</LogoPng></Branding>";

            BrandingSettings settings = BrandingSettings.FromXmlString(xml);
            Assert.Equal("#FFFFFFFF", settings.BackgroundColor);
            Assert.Equal(BrandingSettings.DefaultTextColor, settings.TextColor);
            Assert.True(settings.HasLogo);

            string[] gradient = settings.GetBackgroundGradient();
            Assert.Equal(4, gradient.Distinct().Count());
            Assert.Equal("#FFFFFFFF", gradient[0]);

            Assert.True(BrandingSettings.TryParseColor(gradient[3], out _, out byte r, out _, out _));
            Assert.True(r < 0xFF);
            Assert.True(BrandingSettings.FromXmlString(settings.ToXmlString()).HasLogo);
        }

        private static byte[] Png(int width, int height)
        {
            var bytes = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 };
            bytes.AddRange(Encoding.ASCII.GetBytes("IHDR"));
            bytes.AddRange(new[] { (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width });
            bytes.AddRange(new[] { (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height });
            bytes.AddRange(new byte[] { 8, 6, 0, 0, 0, 0, 0, 0, 0 });
            return bytes.ToArray();
        }
    }
}
