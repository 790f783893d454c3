using ValnoTix.Storage;
using System;
using System.Linq;
using System.Xml;

namespace NorreVik
{
    /// <summary>
    /// The state file at PathConfiguration.StatePath that the report writers (InventoryService,
    /// SessionInventoryExporter, ConfigUpdater, EventReportExporter) append their sections to. The
    /// string-returning helpers give "" on success and the reason otherwise.
    /// </summary>
    internal static class ReportStorage
    {
        /// <summary>
        /// True when the state path is set and its folder, or the storage root it lives under,
        /// can be reached.
        /// </summary>
        internal static bool CanAccessDirectory()
        {
            try
            {
                if (string.IsNullOrEmpty(PathConfiguration.StatePath))
                    return false;

                IStorageProvider provider = StorageProvider.ForPath(PathConfiguration.StatePath);
                if (provider.DirectoryExists(StoragePath.GetDirectoryName(PathConfiguration.StatePath)))
                    return true;

                // A machine folder that does not exist yet is created by the first write, so the
                // storage root is enough.
                return !string.IsNullOrEmpty(Settings2.Tag) && StorageProvider.ForPath(Settings2.Tag).DirectoryExists(Settings2.Tag);
            }
            catch (Exception ex)
            {
                if (NorreVik.SuppressLogs) { NorreVik.MainLog.WriteEntryWithId("Report folder check failed: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning, 4024); }
                return false;
            }
        }

        /// <summary>
        /// Removes every element with the given name from the state file and saves it.
        /// </summary>
        internal static string RemoveNode(string nodeName)
        {
            try
            {
                IStorageProvider provider = StorageProvider.ForPath(PathConfiguration.StatePath);
                XmlDocument doc = new XmlDocument();
                using (var stream = provider.OpenRead(PathConfiguration.StatePath)) { doc.Load(stream); }

                var nodes = doc.GetElementsByTagName(nodeName).Cast<XmlNode>().ToList();
                if (nodes.Count == 0)
                    return "";

                foreach (XmlNode node in nodes)
                    node.ParentNode.RemoveChild(node);

                using (var stream = provider.OpenWrite(PathConfiguration.StatePath)) { doc.Save(stream); }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes a new state file: the document element that the report writers append to, with
        /// the UserLog element that SessionInventoryExporter fills.
        /// </summary>
        internal static string WriteDefaultXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                // ConfigUpdater selects its parent with the same lookup.
                XmlNode root = doc.AppendChild(doc.CreateElement(ResourceStringTable.GetString(93212)));
                root.AppendChild(doc.CreateElement("UserLog"));

                using (var stream = StorageProvider.ForPath(PathConfiguration.StatePath).OpenWrite(PathConfiguration.StatePath)) { doc.Save(stream); }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The XPath filter of an event-log query: records of the given event ids created at or
        /// after since.
        /// </summary>
        internal static string BuildEventQuery(string channel, DateTime since, int[] eventIds)
        {
            string ids = string.Join(" or ", eventIds.Select(id => "EventID=" + id));
            string time = since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            return "*[System[(" + ids + ") and TimeCreated[@SystemTime>='" + time + "']]]";
        }
    }
}
