using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValnoTix.Storage.Reporting
{
    public static partial class UsageReportStore
    {
        /// <summary>
        /// Plain read–merge–write for providers without conditional writes (UNC and local paths).
        /// Returns the merge's change flag; the file is written only when something changed.
        /// </summary>
        private static bool MergeIntoPlain(string centralFilePath, int retentionDays, List<ReportEntry> incoming)
        {
            IStorageProvider provider = StorageProvider.ForPath(centralFilePath);
            List<ReportEntry> existing = new List<ReportEntry>();
            if (provider.FileExists(centralFilePath))
            {
                using (Stream stream = provider.OpenRead(centralFilePath))
                {
                    existing = ReadLines(stream);
                }
            }

            bool changed;
            List<ReportEntry> merged = ApplyMerge(existing, incoming, retentionDays, out changed);
            if (!changed)
            {
                return false;
            }

            byte[] content = Encoding.UTF8.GetBytes(Serialize(merged));
            using (Stream stream = provider.OpenWrite(centralFilePath))
            {
                stream.Write(content, 0, content.Length);
            }

            return true;
        }
    }
}
