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
        internal static bool IsEnabled
        {
            get
            {
                // Export is enabled only when both settings are set.
                var y = Settings2.IsAutoStart ? Settings2.IsCompactMode : false;
                bool result = y;
                return result;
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
            // When disabled, both methods do nothing, so callers see no events instead of an
            // error.
            if (!IsEnabled) return false;
            foreach (var channel in watchedChannels)
            {
                try
                {
                    // Any failure in a channel, including a missing channel, is swallowed so the
                    // remaining channels are still checked.
                    var xPathFilter = ReportStorage.BuildEventQuery(channel.Key, since, channel.Value);
                    var query = new EventLogQuery(channel.Key, PathType.LogName, xPathFilter);
                    using (var reader = new EventLogReader(query))
                    {
                        // Reading a single record is enough to answer the question; the reader is
                        // not enumerated further.
                        using (var record = reader.ReadEvent())
                        {
                            if (record != null) return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        // Sammelt die Events aus allen beobachteten Logs und fügt sie in das XML-Dokument ein
        internal static void ExportEvents(XmlDocument document, XmlNode parent, DateTime since)
        {
            if (!IsEnabled) return;
            var locator = new PackageLocator();
            foreach (var eType in watchedChannels)
            {
                try
                {
                    var xPathFilter = ReportStorage.BuildEventQuery(eType.Key, since, eType.Value);
                    var query = new EventLogQuery(eType.Key, PathType.LogName, xPathFilter);
                    using (var reader = new EventLogReader(query))
                    {
                        for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                        {
                            try
                            {
                                var node = CreateEventNode(document, record, locator);
                                if (node != null) parent.AppendChild(node);
                            }
                            catch (Exception ex)
                            {
                                // A failing record is logged and skipped so one bad entry does not
                                // abort the rest of the channel.
                                NorreVik.SupportLog.WriteEntryWithId(string.Format(ResourceStringTable.GetString(75239), record?.Id, ex.Message), EventLogEntryType.Warning, 701);
                            }
                            finally
                            {
                                // The loop condition guarantees record is non-null here, so
                                // disposal cannot throw; the record is disposed even when building
                                // its node fails.
                                record.Dispose();
                            }
                        }
                    }
                }
                catch (EventLogNotFoundException) { } // Kanal nicht vorhanden → kein Fehler
                catch (Exception ex)
                {
                    if (!NorreVik.SuppressLogs)
                        NorreVik.MainLog.WriteEntry(ResourceStringTable.GetString(75155) + eType.Key + ResourceStringTable.GetString(75099) + ex.Message, EventLogEntryType.Warning);
                }
            }
        }

        // Wandelt einen Windows EventRecord in einen Bericht-Knoten um
        private static XmlNode CreateEventNode(XmlDocument document, EventRecord record, PackageLocator locator)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(record.ToXml());
            var v = ReadElement(xmlDocument, ResourceStringTable.GetString(72996));
            var named = v;
            var text = (!string.IsNullOrEmpty(named)) ? named : ExpandPath(ReadElement(xmlDocument, ResourceStringTable.GetString(72928)));
            var named2 = ReadElement(xmlDocument, ResourceStringTable.GetString(72913));
            var named3 = ReadElement(xmlDocument, ResourceStringTable.GetString(66360));
            var text2 = ResolveSourceType(ReadElement(xmlDocument, ResourceStringTable.GetString(67001)), record.Id);
            // Events that IsIncludedPath matches are dropped: returning null makes ExportEvents
            // skip appending them.
            if (IsIncludedPath(text2, text)) return null;
            var named4 = ReadElement(xmlDocument, ResourceStringTable.GetString(66988));
            var named5 = ReadElement(xmlDocument, ResourceStringTable.GetString(66981));
            var named6 = ReadElement(xmlDocument, ResourceStringTable.GetString(66973));
            // When the event data carries no SID, the record's own UserId is used; it may also be
            // absent, which leaves an empty string.
            if (string.IsNullOrEmpty(named6))
            {
                var userId = record.UserId;
                named6 = ((userId?.Value) ?? "");
            }
            var text3 = "";
            var text4 = "";
            var empty = "";
            var text5 = "";
            if (!string.IsNullOrEmpty(named3) && named3 != ResourceStringTable.GetString(66960))
            {
                // The value is split on backslashes into up to four positional parts; any parts
                // beyond the fourth are ignored. For example, "a\b\c\d\e" gives a, b, c, d.
                var array = named3.Split(new char[] { '\\' });
                if (array.Length != 0) text3 = array[0];
                if (array.Length > 1) text4 = array[1];
                if (array.Length > 2) empty = array[2];
                if (array.Length > 3) text5 = array[3];
            }
            // For this source type, with no file path, the path falls back to the package install
            // folder, then to the package name, then to an empty string.
            if (text2 == ResourceStringTable.GetString(66962) && string.IsNullOrEmpty(text))
            {
                var text6 = (!string.IsNullOrEmpty(named5)) ? named5 : text4;
                // named5 is filled from the second split part only when it is empty, so a value
                // already read from the event is kept.
                if (string.IsNullOrEmpty(named5)) named5 = text4;
                var text7 = locator.FindPackageLocation(text6, text5);
                text = ((text7 ?? text6) ?? "");
                if (string.IsNullOrEmpty(empty) || empty == ResourceStringTable.GetString(66959)) empty = text6;
            }
            var xmlNode = document.CreateElement(ResourceStringTable.GetString(66953));
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66951), record.ActivityId?.ToString() ?? "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66933), record.TimeCreated?.ToString(ResourceStringTable.GetString(66923)) ?? "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66917), record.Id.ToString());
            AppendElement(document, xmlNode, ResourceStringTable.GetString(72928), text ?? "");
            // The file name comes from the path only for other source types; for the package
            // source type the package-derived value is used instead.
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66909), (!string.IsNullOrEmpty(text) && text2 != ResourceStringTable.GetString(66962)) ? GetFileName(text) : empty);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66902), "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66890), "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66872), "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66853), (named2 ?? "").Replace(ResourceStringTable.GetString(66847), "").ToUpperInvariant());
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87349), empty);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87547), "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87440), "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87508), text4);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87474), text5);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87462), named5);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(67001), ResourceStringTable.GetString(87487) + text2);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87334), ReadElement(xmlDocument, ResourceStringTable.GetString(87263)));
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87424), ResourceStringTable.GetString(87363));
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87496), text2);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66988), named4);
            // This placeholder value is emitted as empty, matching how the split step above
            // ignores it.
            AppendElement(document, xmlNode, ResourceStringTable.GetString(66360), (!(named3 == ResourceStringTable.GetString(66960))) ? named3 : "");
            AppendElement(document, xmlNode, ResourceStringTable.GetString(87249), named6);
            AppendElement(document, xmlNode, ResourceStringTable.GetString(88005), ResolveAccountName(named6));
            // The child node is added only when the first split part is non-empty.
            if (!string.IsNullOrEmpty(text3))
            {
                var xmlNode2 = document.CreateElement(ResourceStringTable.GetString(87965));
                AppendElement(document, xmlNode2, ResourceStringTable.GetString(66917), record.Id.ToString());
                AppendElement(document, xmlNode2, ResourceStringTable.GetString(66951), record.ActivityId?.ToString() ?? "");
                AppendElement(document, xmlNode2, ResourceStringTable.GetString(87921), "");
                AppendElement(document, xmlNode2, ResourceStringTable.GetString(86003), text3);
                AppendElement(document, xmlNode2, ResourceStringTable.GetString(84950), "");
                AppendElement(document, xmlNode2, ResourceStringTable.GetString(85895), "");
                xmlNode.AppendChild(xmlNode2);
            }
            return xmlNode;
        }

        // Prüft Quell-Typ, Dateiname, Endung und Pfadbestandteil eines Events
        internal static bool IsIncludedPath(string sourceType, string named)
        {
            // Only the one source type is checked; an empty path never matches.
            if (!string.Equals(sourceType, ResourceStringTable.GetString(112302), StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(named)) return false;
            var name = GetFileName(named);
            var extension = Path.GetExtension(name);
            // All checks must hold: the name prefix, one of two extensions, and a path fragment,
            // all compared ignoring case.
            if (name.StartsWith(ResourceStringTable.GetString(112267), StringComparison.OrdinalIgnoreCase) && (string.Equals(extension, ResourceStringTable.GetString(112241), StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ResourceStringTable.GetString(112238), StringComparison.OrdinalIgnoreCase)) && named.IndexOf(ResourceStringTable.GetString(112228), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Fügt einen Kindknoten mit Text in einen XML-Vaterknoten ein
        private static void AppendElement(XmlDocument document, XmlNode named, string elementName, string value)
        {
            var xmlNode = document.CreateElement(elementName);
            xmlNode.InnerText = value ?? "";
            named.AppendChild(xmlNode);
        }

        // Liest den Textinhalt eines benannten Elements aus einem XML-Dokument
        // Gibt einen leeren String zurück wenn das Element nicht vorhanden ist
        private static string ReadElement(XmlDocument document, string named)
        {
            try
            {
                var xmlNode = document.SelectSingleNode(ResourceStringTable.GetString(112188) + named + ResourceStringTable.GetString(112130));
                // A missing element yields an empty string, as does an XPath error, so callers
                // only ever test for empty and never for null.
                return (xmlNode != null) ? xmlNode.InnerText.Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        // Ermittelt den Quell-Typ anhand des Quellnamens bzw. der Event-ID
        private static string ResolveSourceType(string named, int eventId)
        {
            var text = (named ?? "").ToUpperInvariant();
            if (text == ResourceStringTable.GetString(113027)) return ResourceStringTable.GetString(112956);
            if (text == ResourceStringTable.GetString(112976)) return ResourceStringTable.GetString(110438);
            if (text == ResourceStringTable.GetString(112972)) return ResourceStringTable.GetString(110237);
            if (text == ResourceStringTable.GetString(112968)) return ResourceStringTable.GetString(110135);
            if (text == ResourceStringTable.GetString(112967)) return ResourceStringTable.GetString(102562);
            // When no name matches, the event ID decides the type, using the IDs assigned to the
            // channels in watchedChannels.
            if (eventId == 706 || eventId == 707) return ResourceStringTable.GetString(102562);
            if (eventId == 708 || eventId == 709) return ResourceStringTable.GetString(110135);
            return ResourceStringTable.GetString(112956);
        }

        // Ersetzt Platzhalter im Pfad durch konkrete Ordner
        private static string ExpandPath(string named)
        {
            if (string.IsNullOrEmpty(named)) return "";
            try
            {
                var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // The drive root loses its trailing backslash so a placeholder followed by a
                // backslash does not produce a doubled separator.
                var driveRoot = Path.GetPathRoot(folderPath).TrimEnd(new char[] { '\\' });
                return named.Replace(ResourceStringTable.GetString(102430), driveRoot).Replace(ResourceStringTable.GetString(103622), folderPath).Replace(ResourceStringTable.GetString(103615), Environment.SystemDirectory).Replace(ResourceStringTable.GetString(99381), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            catch
            {
                // If a folder lookup throws, the path is returned unexpanded.
                return named;
            }
        }

        // Extrahiert den Dateinamen aus einem Pfad
        private static string GetFileName(string named)
        {
            try
            {
                return Path.GetFileName(named);
            }
            catch
            {
                // Path.GetFileName throws on invalid path characters under .NET Framework, so the
                // raw input is returned instead.
                return named;
            }
        }

        // Übersetzt einen SID in einen Kontonamen (DOMÄNE\\User)
        // Ergebnis wird in accountNameCache zwischengespeichert
        private static string ResolveAccountName(string named)
        {
            if (string.IsNullOrEmpty(named)) return "";
            // The lock is released during Translate, so two threads may both translate the same
            // SID; both store the same result, so the later write is harmless.
            lock (accountNameCache) { if (accountNameCache.TryGetValue(named, out var cached)) return cached; }
            // If translation fails, the SID string itself is cached and returned, so an
            // unresolvable SID is not retried on every event.
            var result = named;
            try
            {
                result = new SecurityIdentifier(named).Translate(typeof(NTAccount)).Value;
            }
            catch { }
            lock (accountNameCache) { accountNameCache[named] = result; }
            return result;
        }

        private sealed class PackageLocator
        {
            private List<Windows.ApplicationModel.Package> packages;

            // Ermittelt per PackageManager den Installationsordner eines Pakets anhand von Name und Version
            internal string FindPackageLocation(string named, string version)
            {
                if (string.IsNullOrEmpty(named)) return null;
                try
                {
                    // The package list is loaded once per locator, and ExportEvents creates one
                    // locator per export, so all events in one export share a single enumeration.
                    if (packages == null)
                        packages = new Windows.Management.Deployment.PackageManager().FindPackages().ToList();

                    var list = packages.Where((Windows.ApplicationModel.Package package) => string.Equals(package.Id.Name, named, StringComparison.OrdinalIgnoreCase) || string.Equals(package.Id.FullName, named, StringComparison.OrdinalIgnoreCase)).ToList();
                    // An exact version match wins; the comparison uses the dotted four-part form
                    // built by FormatVersion.
                    var named2 = list.FirstOrDefault((Windows.ApplicationModel.Package package) => string.Equals(FormatVersion(package), version, StringComparison.OrdinalIgnoreCase));
                    if (named2 == null) named2 = list.OrderByDescending((Windows.ApplicationModel.Package package) => new Version((int)package.Id.Version.Major, (int)package.Id.Version.Minor, (int)package.Id.Version.Build, (int)package.Id.Version.Revision)).FirstOrDefault();
                    // Returns null when no package matches, when the location is unavailable, or
                    // when enumeration throws; the caller then falls back to the package name.
                    return named2?.InstalledLocation?.Path;
                }
                catch
                {
                    return null;
                }
            }

            private static string FormatVersion(Windows.ApplicationModel.Package named)
            {
                var packageVersion = named.Id.Version;
                var arg = packageVersion.Major.ToString() + ResourceStringTable.GetString(75390);
                var packageVersion2 = named.Id.Version;
                var arg2 = arg + packageVersion2.Minor.ToString() + ResourceStringTable.GetString(75390);
                var packageVersion3 = named.Id.Version;
                var arg3 = arg2 + packageVersion3.Build.ToString() + ResourceStringTable.GetString(75390);
                var packageVersion4 = named.Id.Version;
                return arg3 + packageVersion4.Revision.ToString();
            }
        }
        #endregion

    }
}
