using ValnoTix.Storage;
using ValnoTix.Storage.Reporting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace NorreVik
{
    /// <summary>
    /// Writes the watched event-log records (EventLogExporter) into the state file as a section
    /// named after the mode, and merges them as EventReportRecords into the machine's file in the
    /// central events folder of the storage root.
    /// </summary>
    internal static class EventReportExporter
    {
        /// <summary>
        /// Guards against overlapping runs, like the other report writers.
        /// </summary>
        internal static bool IsRunning;

        private const string LastExportElement = "LastExportTime";

        internal static void ExportEvents(string mode)
        {
            if (IsRunning)
            {
                NorreVik.MainLog.WriteEntryWithId("Event report: a previous run has not finished.", EventLogEntryType.Warning, 4030);
                return;
            }

            IsRunning = true;
            try
            {
                NorreVik.MainLog.WriteEntryWithId("Event report started: " + mode, EventLogEntryType.Information, 4031);
                if (!EventLogExporter.IsEnabled)
                {
                    NorreVik.MainLog.WriteEntryWithId("Event report: the event export is turned off in the settings.", EventLogEntryType.Information, 4032);
                    return;
                }

                if (!ReportStorage.CanAccessDirectory())
                {
                    NorreVik.MainLog.WriteEntryWithId("Event report: cannot reach " + PathConfiguration.StatePath, EventLogEntryType.Warning, 4033);
                    return;
                }

                IStorageProvider provider = StorageProvider.ForPath(PathConfiguration.StatePath);
                if (!provider.FileExists(PathConfiguration.StatePath))
                {
                    string writeError = ReportStorage.WriteDefaultXml();
                    if (writeError != "")
                    {
                        NorreVik.MainLog.WriteEntryWithId("Event report: cannot create " + PathConfiguration.StatePath + ": " + writeError, EventLogEntryType.Warning, 4034);
                        return;
                    }
                }

                XmlDocument doc = new XmlDocument();
                using (var stream = provider.OpenRead(PathConfiguration.StatePath)) { doc.Load(stream); }

                // The previous section of this mode says from when on records are new; without
                // one, every record of the watched channels is exported.
                DateTime since = DateTime.MinValue;
                foreach (XmlNode old in doc.GetElementsByTagName(mode))
                {
                    XmlNode time = old.SelectSingleNode(LastExportElement);
                    DateTime parsed;
                    if (time != null && DateTime.TryParse(time.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) && parsed > since)
                        since = parsed;
                }

                string removeError = ReportStorage.RemoveNode(mode);
                if (removeError != "")
                {
                    NorreVik.MainLog.WriteEntryWithId("Event report: cannot update " + PathConfiguration.StatePath + ": " + removeError, EventLogEntryType.Warning, 4035);
                    return;
                }
                using (var stream = provider.OpenRead(PathConfiguration.StatePath)) { doc = new XmlDocument(); doc.Load(stream); }

                DateTime now = DateTime.Now;
                XmlNode section = doc.CreateElement(mode);
                XmlNode stamp = doc.CreateElement(LastExportElement);
                stamp.InnerText = now.ToString("o", CultureInfo.InvariantCulture);
                section.AppendChild(stamp);

                EventLogExporter.ExportEvents(doc, section, since);

                doc.DocumentElement.AppendChild(section);
                using (var stream = provider.OpenWrite(PathConfiguration.StatePath)) { doc.Save(stream); }

                List<EventReportRecord> records = new List<EventReportRecord>();
                foreach (XmlNode node in section.ChildNodes)
                {
                    if (node == stamp) continue;
                    records.Add(ToRecord(node, now));
                }

                if (records.Count > 0 && !string.IsNullOrEmpty(Settings2.Tag))
                {
                    string central = StoragePath.Combine(UsageReportStore.GetCentralEventsFolderPath(Settings2.Tag, null), UsageReportStore.GetMachineFileName(Environment.MachineName));
                    UsageReportStore.MergeAppend(central, records, UsageReportRecord.MinRetentionDays);
                }

                NorreVik.MainLog.WriteEntryWithId("Event report finished: " + records.Count + " events.", EventLogEntryType.Information, 4036);
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntryWithId("Event report failed: " + ex.Message, EventLogEntryType.Warning, 4037);
            }
            finally
            {
                IsRunning = false;
            }
        }

        // One exported event node as a compact record; the node's content is its fingerprint,
        // so a record exported twice is merged once.
        private static EventReportRecord ToRecord(XmlNode node, DateTime exported)
        {
            EventReportRecord record = new EventReportRecord();
            using (SHA256 sha = SHA256.Create())
            {
                record.Id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(node.OuterXml))).Replace("-", "");
            }
            int eventId;
            if (int.TryParse(node.SelectSingleNode(ResourceStringTable.GetString(66917))?.InnerText, out eventId))
                record.EventId = eventId;
            DateTime created;
            record.TimeCreatedUtc = DateTime.TryParse(node.SelectSingleNode(ResourceStringTable.GetString(66933))?.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out created) ? created.ToUniversalTime() : exported.ToUniversalTime();
            record.Source = node.SelectSingleNode(ResourceStringTable.GetString(87496))?.InnerText;
            record.Message = node.SelectSingleNode(ResourceStringTable.GetString(72928))?.InnerText;
            record.Machine = Environment.MachineName;
            return record;
        }
    }
}
