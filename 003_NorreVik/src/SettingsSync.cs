using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using ValnoTix.Storage;

namespace NorreVik
{
    /// <summary>
    /// The user-state side of the user settings: local copies of the roaming rules and the key
    /// file, the capture sites read from them, which sites apply to a user, and the restore of
    /// those sites when the user's settings are applied.
    /// </summary>
    internal static class SettingsSync
    {
        /// <summary>
        /// Reloads the capture sites from the local copy of the roaming rules.
        /// </summary>
        internal static void LoadUserSettings()
        {
            try
            {
                CaptureRegistry.LoadSites(ServiceFileManager.CacheFilePath);
            }
            catch (Exception ex)
            {
                NorreVik.ErrorLog.WriteEntryWithId("Loading capture sites failed: " + ex.Message, EventLogEntryType.Warning, ConstantTable.GetInt32(109));
            }
        }

        /// <summary>
        /// Makes the working folder and copies the roaming rules and the key file from the launcher
        /// path; a copy that fails keeps the previous local file.
        /// </summary>
        internal static void PrepareStorageDirectory()
        {
            ServiceFileManager.EnsureDataDirectories();
            if (string.IsNullOrEmpty(NorreVik.LauncherPath))
                return;
            CopyLocal(ConfigPaths.GetRoamingRulesPath(NorreVik.LauncherPath), ServiceFileManager.CacheFilePath);
            CopyLocal(ConfigPaths.GetUserStateKeyPath(NorreVik.LauncherPath), ServiceFileManager.ConfigCopyPath);
        }

        /// <summary>
        /// The local file of a session document: "&lt;data&gt;\&lt;kind&gt;\&lt;id&gt;.xml".
        /// </summary>
        internal static bool TryResolveFile(string kind, Guid id, string userName, out string path)
        {
            path = Path.Combine(ServiceFileManager.DataDirectory, kind, id.ToString() + ".xml");
            return File.Exists(path);
        }

        /// <summary>
        /// True when the site document has content to act on.
        /// </summary>
        internal static bool LoadRegistryValues(XmlDocument document)
        {
            return document != null && document.DocumentElement != null;
        }

        /// <summary>
        /// A site applies to the user when its Users attribute (a wildcard list, empty for
        /// everyone) matches the account; matches are listed in assignments.
        /// </summary>
        internal static bool ValidateAssignments(XmlDocument document, string name, string userName, List<ManifestSettings> assignments, int sessionId, string host)
        {
            string users = document.DocumentElement.GetAttribute("Users");
            if (!ConditionMatcher.MatchesWildcardList(userName ?? "", users))
                return false;
            assignments.Add(new ManifestSettings { Identity = name });
            return true;
        }

        /// <summary>
        /// Applies the user's settings: every capture site that applies to the user is restored
        /// from the user's stored state.
        /// </summary>
        internal static void ApplySettings(string userName, int sessionId, SessionRequest request, List<UserSettingAssignment> assignments, bool isDeferred, bool isFirstPass, bool isSilent)
        {
            if (!DocumentSync.IsEnabled || request == null || string.IsNullOrEmpty(request.Host))
                return;
            if (CaptureRegistry.Sites.Count == 0)
                LoadUserSettings();
            foreach (CaptureSite site in CaptureRegistry.Sites.ToArray())
            {
                if (site.IsEnabled && LoadRegistryValues(site.Document) &&
                    ValidateAssignments(site.Document, site.Name, userName, new List<ManifestSettings>(), sessionId, request.Host))
                    DocumentSync.ProcessDocument(site.Id, site.Document, site.Name, userName, sessionId, request, null);
            }
        }

        /// <summary>
        /// Runs the queued prelaunch entries in order: an ExecProcess entry starts the program in
        /// its Path option (with its Arguments option); the others are logged for the process.
        /// </summary>
        internal static void RunScriptFile(List<ServiceSettings2> entries, int processId, string processAlias)
        {
            foreach (ServiceSettings2 entry in entries)
            {
                try
                {
                    string path;
                    if (entry.UserName == "ExecProcess" && entry.Options != null && entry.Options.TryGetValue("Path", out path))
                    {
                        string arguments;
                        entry.Options.TryGetValue("Arguments", out arguments);
                        Process.Start(path, arguments ?? "")?.Dispose();
                    }
                    NorreVik.ErrorLog.WriteEntryWithId("Prelaunch " + processAlias + " (session " + processId.ToString() + "): " + entry.UserName + " " + entry.DatabaseName, EventLogEntryType.Information, 1379);
                }
                catch (Exception ex)
                {
                    NorreVik.ErrorLog.WriteEntryWithId("Prelaunch " + processAlias + ": " + entry.DatabaseName + " failed: " + ex.Message, EventLogEntryType.Warning, 1379);
                }
            }
        }

        /// <summary>
        /// Writes the registry descriptors (Entry elements with Key, Name, Value and Kind children)
        /// under the given key. A descriptor marked SelfHeal is left out and reported.
        /// </summary>
        internal static void ApplyRegistrySettings(XmlNodeList descriptors, Microsoft.Win32.RegistryKey root, string name, string id, string processAlias, bool overwrite, List<string> errors, ref bool needsSelfHeal, out int succeeded, out int failed)
        {
            succeeded = 0;
            failed = 0;
            foreach (XmlNode descriptor in descriptors)
            {
                try
                {
                    if (descriptor.SelectSingleNode("SelfHeal") != null)
                    {
                        needsSelfHeal = true;
                        continue;
                    }
                    string valueName = descriptor.SelectSingleNode("Name")?.InnerText ?? "";
                    using (Microsoft.Win32.RegistryKey key = root.CreateSubKey(descriptor.SelectSingleNode("Key")?.InnerText ?? ""))
                    {
                        if (!overwrite && key.GetValue(valueName) != null)
                            continue;
                        Microsoft.Win32.RegistryValueKind kind;
                        if (!Enum.TryParse(descriptor.SelectSingleNode("Kind")?.InnerText, true, out kind))
                            kind = Microsoft.Win32.RegistryValueKind.String;
                        string text = descriptor.SelectSingleNode("Value")?.InnerText ?? "";
                        object value = kind == Microsoft.Win32.RegistryValueKind.DWord ? (object)int.Parse(text) : kind == Microsoft.Win32.RegistryValueKind.QWord ? (object)long.Parse(text) : text;
                        key.SetValue(valueName, value, kind);
                    }
                    succeeded++;
                }
                catch (Exception ex)
                {
                    failed++;
                    errors?.Add(name + " (" + id + ", " + processAlias + "): " + ex.Message);
                }
            }
        }

        private static void CopyLocal(string source, string target)
        {
            try
            {
                IStorageProvider provider = StorageProvider.ForPath(source);
                if (!provider.FileExists(source))
                    return;
                string temp = target + ".tmp";
                using (Stream input = provider.OpenRead(source))
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    input.CopyTo(output);
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(temp, target);
            }
            catch (Exception ex)
            {
                NorreVik.ErrorLog.WriteEntryWithId("Copying " + source + " failed: " + ex.Message, EventLogEntryType.Warning, ConstantTable.GetInt32(109));
            }
        }
    }
}
