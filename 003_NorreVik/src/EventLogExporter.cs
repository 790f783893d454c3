/*
 * Reads a fixed set of Windows event log channels through filtered queries and turns each matching
 * record into an XML element appended under a node the caller supplies. Both entry points first
 * check IsEnabled, then walk the same channel-to-event-ID table and build each channel's filter
 * with ReportStorage.BuildEventQuery from the channel name, the start time and that channel's IDs.
 * CreateEventNode parses a record's own XML, reads named fields, derives a source type, may drop
 * the record, and for one source type with no file path asks a PackageLocator for an install
 * folder. SID-to-account lookups are kept in one static dictionary shared by all calls and guarded
 * by locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;

namespace NorreVik
{
    internal static class EventLogExporter
    {
        /// <summary>
        /// True only when Settings2.IsAutoStart and Settings2.IsCompactMode are both true;
        /// otherwise HasEventsSince returns false and ExportEvents adds nothing.
        /// </summary>
        internal static bool IsEnabled
        {
            get
            {
                return Settings2.IsAutoStart ? Settings2.IsCompactMode : false;
            }
        }

        #region Windows Event Log
        // Beobachtete Event-Log-Kanäle mit den zugehörigen Event-IDs
        private static readonly Dictionary<string, int[]> watchedChannels = new Dictionary<string, int[]>
        {
            { ResourceStringTable.GetString(99984), new int[] { 706, 707 } },

            { ResourceStringTable.GetString(100024), new int[] { 711, 712 } },

            { ResourceStringTable.GetString(100075), new int[] { 708, 709 } }
        };

        // Cache SID → Kontoname, vermeidet wiederholte Translate()-Aufrufe für denselben SID
        private static readonly Dictionary<string, string> accountNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Prüft ob eines der beobachteten Event-Logs seit 'since' einen Treffer hat
        internal static bool HasEventsSince(DateTime since)
        {
            // When disabled, no event log is opened at all.
            if (!IsEnabled) return false;
            foreach (var channel in watchedChannels)
            {
                // Any failure on one channel, such as a missing log or denied access, is swallowed
                // by the empty catch so the next channel is still tried.
                try
                {
                    var xPathFilter = ReportStorage.BuildEventQuery(channel.Key, since, channel.Value);
                    var query = new EventLogQuery(channel.Key, PathType.LogName, xPathFilter);
                    using (var reader = new EventLogReader(query))
                    {
                        // Only the first record is read, because one hit on any channel is enough
                        // to answer true.
                        using (var record = reader.ReadEvent())
                        {
                            if (record != null) return true;
                        }
                    }
                }
                catch { }
            }
            // Reached when every channel returned no record or failed.
            return false;
        }

        // Sammelt die Events aus allen beobachteten Logs und fügt sie in das XML-Dokument ein
        internal static void ExportEvents(XmlDocument document, XmlNode parent, DateTime since)
        {
            if (!IsEnabled) return;
            // One locator per export call, so its package list is fetched at most once and reused
            // for all records of all channels in this call, but not across calls.
            var locator = new PackageLocator();
            foreach (var channel in watchedChannels)
            {
                try
                {
                    var xPathFilter = ReportStorage.BuildEventQuery(channel.Key, since, channel.Value);
                    var query = new EventLogQuery(channel.Key, PathType.LogName, xPathFilter);
                    using (var reader = new EventLogReader(query))
                    {
                        // Reads until ReadEvent returns null, which ends that channel.
                        for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                        {
                            // A per-record try keeps one bad record from stopping the channel: it
                            // is logged as a warning with ID 701 and the loop goes on.
                            try
                            {
                                var node = CreateEventNode(document, record, locator);
                                if (node != null) parent.AppendChild(node);
                            }
                            catch (Exception ex)
                            {
                                NorreVik.SupportLog.WriteEntryWithId(string.Format(ResourceStringTable.GetString(75239), record?.Id, ex.Message), EventLogEntryType.Warning, 701);
                            }
                            finally
                            {
                                // Each record is disposed whether it was appended, skipped or
                                // failed; it cannot be null here because the loop condition
                                // already checked it.
                                record.Dispose();
                            }
                        }
                    }
                }
                catch (EventLogNotFoundException) { } // Kanal nicht vorhanden → kein Fehler
                catch (Exception ex)
                {
                    // Missing channels are caught silently by the handler above, so only other
                    // channel failures reach here, and they are logged only when SuppressLogs is
                    // false; the channel's remaining records are then skipped.
                    if (!NorreVik.SuppressLogs)
                        NorreVik.MainLog.WriteEntry(ResourceStringTable.GetString(75155) + channel.Key + ResourceStringTable.GetString(75099) + ex.Message, EventLogEntryType.Warning);
                }
            }
        }

        // Wandelt einen Windows EventRecord in einen Bericht-Knoten um
        private static XmlNode CreateEventNode(XmlDocument document, EventRecord record, PackageLocator locator)
        {
            var recordXml = new XmlDocument();
            // The record is parsed into its own document so ReadElement can query fields by name,
            // while the result node is created in the caller's document so it can be appended to
            // the caller's parent.
            recordXml.LoadXml(record.ToXml());
            var fullFilePath = ReadElement(recordXml, ResourceStringTable.GetString(72996));
            // The first field is used as is when present; otherwise the second field is passed
            // through ExpandPath; when both are empty the path is empty.
            var filePath = (!string.IsNullOrEmpty(fullFilePath)) ? fullFilePath : ExpandPath(ReadElement(recordXml, ResourceStringTable.GetString(72928)));
            var named2 = ReadElement(recordXml, ResourceStringTable.GetString(72913));
            var qualifiedBinaryName = ReadElement(recordXml, ResourceStringTable.GetString(66360));
            // The source type comes from a named field first and falls back on the event ID, see
            // ResolveSourceType.
            var sourceType = ResolveSourceType(ReadElement(recordXml, ResourceStringTable.GetString(67001)), record.Id);
            // A true result from IsIncludedPath drops the record: null is returned and
            // ExportEvents appends nothing.
            if (IsIncludedPath(sourceType, filePath)) return null;
            var named4 = ReadElement(recordXml, ResourceStringTable.GetString(66988));
            var packageName = ReadElement(recordXml, ResourceStringTable.GetString(66981));
            var userSid = ReadElement(recordXml, ResourceStringTable.GetString(66973));
            // When the event data carries no SID element, the record's UserId is used, or an empty
            // string if it has none.
            if (string.IsNullOrEmpty(userSid))
            {
                var userId = record.UserId;
                userSid = ((userId?.Value) ?? "");
            }
            var publisher = "";
            var productName = "";
            var binaryName = "";
            var binaryVersion = "";
            if (!string.IsNullOrEmpty(qualifiedBinaryName) && qualifiedBinaryName != ResourceStringTable.GetString(66960))
            {
                var parts = qualifiedBinaryName.Split(new char[] { '\\' });
                // Split always yields at least one element, so publisher is always set inside this
                // block.
                if (parts.Length != 0) publisher = parts[0];
                if (parts.Length > 1) productName = parts[1];
                if (parts.Length > 2) binaryName = parts[2];
                if (parts.Length > 3) binaryVersion = parts[3];
            }
            // Only for this source type with no file path is the path rebuilt from package data.
            if (sourceType == ResourceStringTable.GetString(66962) && string.IsNullOrEmpty(filePath))
            {
                // The package name read from the event wins over the second split part.
                var effectivePackageName = (!string.IsNullOrEmpty(packageName)) ? packageName : productName;
                // packageName is filled from the second split part only when it is empty, so a value
                // already read from the event is kept.
                if (string.IsNullOrEmpty(packageName)) packageName = productName;
                // The locator may return null when no package matches or the lookup fails; the
                // path then falls back to the package name itself.
                var installLocation = locator.FindPackageLocation(effectivePackageName, binaryVersion);
                filePath = ((installLocation ?? effectivePackageName) ?? "");
                // The binary name is replaced by the package name when it is empty or equals the
                // compared value.
                if (string.IsNullOrEmpty(binaryName) || binaryName == ResourceStringTable.GetString(66959)) binaryName = effectivePackageName;
            }
            // Child elements are always appended in this fixed order, several of them with empty
            // text.
            var eventNode = document.CreateElement(ResourceStringTable.GetString(66953));
            AppendElement(document, eventNode, ResourceStringTable.GetString(66951), record.ActivityId?.ToString() ?? "");
            AppendElement(document, eventNode, ResourceStringTable.GetString(66933), record.TimeCreated?.ToString(ResourceStringTable.GetString(66923)) ?? "");
            AppendElement(document, eventNode, ResourceStringTable.GetString(66917), record.Id.ToString());
            AppendElement(document, eventNode, ResourceStringTable.GetString(72928), filePath ?? "");
            // The file name is taken from the path, except when the path is empty or for the
            // package source type, where the path may be an install folder or a package name, so
            // binaryName is used.
            AppendElement(document, eventNode, ResourceStringTable.GetString(66909), (!string.IsNullOrEmpty(filePath) && sourceType != ResourceStringTable.GetString(66962)) ? GetFileName(filePath) : binaryName);
            AppendElement(document, eventNode, ResourceStringTable.GetString(66902), "");
            AppendElement(document, eventNode, ResourceStringTable.GetString(66890), "");
            AppendElement(document, eventNode, ResourceStringTable.GetString(66872), "");
            // A fixed substring is removed from the value before it is uppercased; a missing value
            // gives an empty element.
            AppendElement(document, eventNode, ResourceStringTable.GetString(66853), (named2 ?? "").Replace(ResourceStringTable.GetString(66847), "").ToUpperInvariant());
            AppendElement(document, eventNode, ResourceStringTable.GetString(87349), binaryName);
            AppendElement(document, eventNode, ResourceStringTable.GetString(87547), "");
            AppendElement(document, eventNode, ResourceStringTable.GetString(87440), "");
            AppendElement(document, eventNode, ResourceStringTable.GetString(87508), productName);
            AppendElement(document, eventNode, ResourceStringTable.GetString(87474), binaryVersion);
            AppendElement(document, eventNode, ResourceStringTable.GetString(87462), packageName);
            AppendElement(document, eventNode, ResourceStringTable.GetString(67001), ResourceStringTable.GetString(87487) + sourceType);
            AppendElement(document, eventNode, ResourceStringTable.GetString(87334), ReadElement(recordXml, ResourceStringTable.GetString(87263)));
            AppendElement(document, eventNode, ResourceStringTable.GetString(87424), ResourceStringTable.GetString(87363));
            AppendElement(document, eventNode, ResourceStringTable.GetString(87496), sourceType);
            AppendElement(document, eventNode, ResourceStringTable.GetString(66988), named4);
            // The value the split step skipped is written as empty; every other value is written
            // unchanged.
            AppendElement(document, eventNode, ResourceStringTable.GetString(66360), (!(qualifiedBinaryName == ResourceStringTable.GetString(66960))) ? qualifiedBinaryName : "");
            AppendElement(document, eventNode, ResourceStringTable.GetString(87249), userSid);
            // An unresolvable SID is written as the SID itself, see ResolveAccountName.
            AppendElement(document, eventNode, ResourceStringTable.GetString(88005), ResolveAccountName(userSid));
            // The extra child node is added only when the split produced a non-empty first part.
            if (!string.IsNullOrEmpty(publisher))
            {
                var publisherNode = document.CreateElement(ResourceStringTable.GetString(87965));
                AppendElement(document, publisherNode, ResourceStringTable.GetString(66917), record.Id.ToString());
                AppendElement(document, publisherNode, ResourceStringTable.GetString(66951), record.ActivityId?.ToString() ?? "");
                AppendElement(document, publisherNode, ResourceStringTable.GetString(87921), "");
                AppendElement(document, publisherNode, ResourceStringTable.GetString(86003), publisher);
                AppendElement(document, publisherNode, ResourceStringTable.GetString(84950), "");
                AppendElement(document, publisherNode, ResourceStringTable.GetString(85895), "");
                eventNode.AppendChild(publisherNode);
            }
            return eventNode;
        }

        // Prüft Quell-Typ, Dateiname, Endung und Pfadbestandteil eines Events
        internal static bool IsIncludedPath(string sourceType, string path)
        {
            // Returns false unless the source type matches case-insensitively and the path is
            // non-empty.
            if (!string.Equals(sourceType, ResourceStringTable.GetString(112302), StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(path)) return false;
            var name = GetFileName(path);
            var extension = Path.GetExtension(name);
            // True only when all three hold, each case-insensitive: the file name has the given
            // prefix, its extension (with leading dot, as Path.GetExtension returns it) is one of
            // two values, and the full path contains a given substring.
            if (name.StartsWith(ResourceStringTable.GetString(112267), StringComparison.OrdinalIgnoreCase) && (string.Equals(extension, ResourceStringTable.GetString(112241), StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ResourceStringTable.GetString(112238), StringComparison.OrdinalIgnoreCase)) && path.IndexOf(ResourceStringTable.GetString(112228), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Fügt einen Kindknoten mit Text in einen XML-Vaterknoten ein
        private static void AppendElement(XmlDocument document, XmlNode parent, string elementName, string value)
        {
            var element = document.CreateElement(elementName);
            element.InnerText = value ?? "";
            parent.AppendChild(element);
        }

        // Liest den Textinhalt eines benannten Elements aus einem XML-Dokument
        // Gibt einen leeren String zurück wenn das Element nicht vorhanden ist
        private static string ReadElement(XmlDocument document, string elementName)
        {
            try
            {
                // The query is built by wrapping the element name in two fixed strings; the first
                // match's trimmed text is returned, an empty string when nothing matches, and any
                // query error also yields an empty string.
                var node = document.SelectSingleNode(ResourceStringTable.GetString(112188) + elementName + ResourceStringTable.GetString(112130));
                return (node != null) ? node.InnerText.Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        // Ermittelt den Quell-Typ anhand des Quellnamens bzw. der Event-ID
        private static string ResolveSourceType(string sourceName, int eventId)
        {
            // A null name becomes empty, so it can only reach the event-ID fallbacks below.
            var upperName = (sourceName ?? "").ToUpperInvariant();
            // Name matches are checked before event IDs, so a known name decides the type whatever
            // the ID; e.g. an unknown name with ID 707 gets the same type as the fifth name match,
            // and IDs 711 or 712 with an unknown name get the default.
            if (upperName == ResourceStringTable.GetString(113027)) return ResourceStringTable.GetString(112956);
            if (upperName == ResourceStringTable.GetString(112976)) return ResourceStringTable.GetString(110438);
            if (upperName == ResourceStringTable.GetString(112972)) return ResourceStringTable.GetString(110237);
            if (upperName == ResourceStringTable.GetString(112968)) return ResourceStringTable.GetString(110135);
            if (upperName == ResourceStringTable.GetString(112967)) return ResourceStringTable.GetString(102562);
            if (eventId == 706 || eventId == 707) return ResourceStringTable.GetString(102562);
            if (eventId == 708 || eventId == 709) return ResourceStringTable.GetString(110135);
            return ResourceStringTable.GetString(112956);
        }

        // Ersetzt Platzhalter im Pfad durch konkrete Ordner
        private static string ExpandPath(string path)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(path)) return "";
            try
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // The drive root of the roaming AppData folder loses its trailing backslash, e.g.
                // "C:\" becomes "C:", so a placeholder followed by a backslash does not produce a
                // doubled separator.
                var driveRoot = Path.GetPathRoot(appDataPath).TrimEnd(new char[] { '\\' });
                // Replacements run left to right, so text inserted by an earlier replacement is
                // also searched by the later ones.
                return path.Replace(ResourceStringTable.GetString(102430), driveRoot).Replace(ResourceStringTable.GetString(103622), appDataPath).Replace(ResourceStringTable.GetString(103615), Environment.SystemDirectory).Replace(ResourceStringTable.GetString(99381), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            catch
            {
                // Any failure while resolving folders leaves the path unchanged.
                return path;
            }
        }

        // Extrahiert den Dateinamen aus einem Pfad
        private static string GetFileName(string path)
        {
            try
            {
                // When Path.GetFileName throws, the whole input is used as the name.
                return Path.GetFileName(path);
            }
            catch
            {
                return path;
            }
        }

        // Übersetzt einen SID in einen Kontonamen (DOMÄNE\\User)
        // Ergebnis wird in accountNameCache zwischengespeichert
        private static string ResolveAccountName(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return "";
            // The cache uses a case-insensitive comparer, so SIDs differing only in letter case
            // share one entry.
            lock (accountNameCache) { if (accountNameCache.TryGetValue(sid, out var cached)) return cached; }
            var result = sid;
            // Translation runs outside the lock, so two threads may translate the same SID at
            // once; both then store a result for the same key.
            try
            {
                // If translation fails, result stays the SID string, and that fallback is cached
                // too, so the SID is not retried later.
                result = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            }
            catch { }
            lock (accountNameCache) { accountNameCache[sid] = result; }
            return result;
        }

        /// <summary>
        /// Holds the installed-package list for the lifetime of one instance so repeated lookups
        /// avoid new PackageManager queries.
        /// </summary>
        private sealed class PackageLocator
        {
            private List<Windows.ApplicationModel.Package> packages;

            // Ermittelt per PackageManager den Installationsordner eines Pakets anhand von Name und Version
            internal string FindPackageLocation(string packageName, string version)
            {
                if (string.IsNullOrEmpty(packageName)) return null;
                try
                {
                    // Loaded on the first call with a non-empty name and reused afterwards, even
                    // if packages are installed or removed meanwhile.
                    if (packages == null)
                        packages = new Windows.Management.Deployment.PackageManager().FindPackages().ToList();

                    // A package is a candidate when its short name or full name equals the
                    // requested name, ignoring case.
                    var candidates = packages.Where((Windows.ApplicationModel.Package package) => string.Equals(package.Id.Name, packageName, StringComparison.OrdinalIgnoreCase) || string.Equals(package.Id.FullName, packageName, StringComparison.OrdinalIgnoreCase)).ToList();
                    var match = candidates.FirstOrDefault((Windows.ApplicationModel.Package package) => string.Equals(FormatVersion(package), version, StringComparison.OrdinalIgnoreCase));
                    if (match == null) match = candidates.OrderByDescending((Windows.ApplicationModel.Package package) => new Version(package.Id.Version.Major, package.Id.Version.Minor, package.Id.Version.Build, package.Id.Version.Revision)).FirstOrDefault();
                    // A package without an accessible install location, or any exception in the
                    // lookup, gives null.
                    return match?.InstalledLocation?.Path;
                }
                catch
                {
                    return null;
                }
            }

            private static string FormatVersion(Windows.ApplicationModel.Package package)
            {
                // The four version parts are joined in order with the same separator so the result
                // can be compared to the version part taken from the event.
                return package.Id.Version.Major.ToString() + ResourceStringTable.GetString(75390) + package.Id.Version.Minor.ToString() + ResourceStringTable.GetString(75390) + package.Id.Version.Build.ToString() + ResourceStringTable.GetString(75390) + package.Id.Version.Revision.ToString();
            }
        }
        #endregion

    }
}
