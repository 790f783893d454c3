/*
 * Reconciles the system's shared containers with definition files found in the directories named
 * by SharedLists entries. SyncSafely takes a lock and runs Synchronize. Synchronize reads every
 * definition it can find and keeps the first one for each name, compared without case. It then
 * creates each missing container, re-creates each one whose package family names differ, and
 * writes each applied definition to a cache file in SharedContainersFolder. Only when the whole
 * scan finished without errors does it walk those cache files and remove containers whose names
 * are no longer declared. Removal therefore only looks at names that have a cache file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace NorreVik
{
    internal static class SharedContainerSync
    {
        /// <summary>
        /// Serializes whole runs of Synchronize, so two callers cannot interleave container changes
        /// with cache-file writes and deletes.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Cleared after the first "API missing" message and never set back in this class, so that
        /// message is logged at most once per process.
        /// </summary>
        private static bool warnIfUnavailable = true;

        private const string SharedContainerExtension = ".sharedcontainer";

        /// <summary>
        /// Recomputed on each access from DataDirectory and two resource-table segments; both the
        /// cache reads and the cache writes go through this value.
        /// </summary>
        internal static string SharedContainersFolder { get { return Path.Combine(ServiceFileManager.DataDirectory, ResourceStringTable.GetString(39851), ResourceStringTable.GetString(39472)); } }

        /// <summary>
        /// Pairs a definition with the file it came from, so duplicate warnings and creation logs
        /// can name the file whose definition was kept.
        /// </summary>
        private class PendingDefinition
        {
            public SharedContainerDefinition Definition;
            public string SourcePath;
        }

        /// <summary>
        /// Any exception from Synchronize is logged with id 670 and not rethrown, so callers never
        /// see a failure. The lock is held for the whole run, including every file and container
        /// call.
        /// </summary>
        internal static void SyncSafely()
        {
            lock (SyncLock)
            {
                try
                {
                    Synchronize();
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(39457) + ex.Message, EventLogEntryType.Error, 670);
                }
            }
        }

        /// <summary>
        /// Returns before touching containers or cache files when the shared container API is
        /// absent.
        /// </summary>
        private static void Synchronize()
        {
            if (!SharedContainerHelper.IsSharedContainerApiPresent())
            {
                if (warnIfUnavailable)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(34119), EventLogEntryType.Information, 671);
                    warnIfUnavailable = false;
                }

                return;
            }

            // Keys ignore case, so two definitions whose names differ only in case count as
            // duplicates. This matches the case-insensitive lookups against existing containers
            // below.
            Dictionary<string, PendingDefinition> applications = new Dictionary<string, PendingDefinition>(StringComparer.OrdinalIgnoreCase);
            // Gates the removal phase. A definition that failed to load is missing from
            // applications, so without this flag its container would look undeclared and be
            // deleted.
            bool hasErrors = false;

            foreach (var info in SharedLists.Items)
            {
                // Items with a null or empty entry list are skipped quietly and do not set
                // hasErrors.
                if (info.Entries == null || info.Entries.Count == 0)
                {
                    continue;
                }

                foreach (var prefix in info.Entries)
                {
                    if (prefix == null || string.IsNullOrEmpty(prefix.Label))
                    {
                        continue;
                    }

                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(33972) + prefix.Label + ResourceStringTable.GetString(33912), EventLogEntryType.Information, 672);

                    // A listed directory that does not exist counts as an error, which blocks
                    // removal for this run.
                    if (!ServiceFileManager.DirectoryExists(prefix.Label))
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(34732) + prefix.Label + ResourceStringTable.GetString(34369), EventLogEntryType.Information, 673);
                        hasErrors = true;
                        continue;
                    }

                    var applicationPaths = new List<string>();

                    try
                    {
                        // One provider is chosen from the label path and reused for the optional
                        // subdirectory. Both enumerations use the same resource-table pattern and
                        // pass false as the third argument.
                        var provider = ValnoTix.Storage.StorageProvider.ForPath(prefix.Label);
                        foreach (var entry in provider.EnumerateFiles(prefix.Label, ResourceStringTable.GetString(34925), false))
                        {
                            if (entry != null && !string.IsNullOrEmpty(entry.FullPath))
                            {
                                applicationPaths.Add(entry.FullPath);
                            }
                        }

                        // When AppState.statusText has non-whitespace text, its trimmed value is
                        // joined to the label and searched as a second directory. A missing
                        // subdirectory is simply skipped and is not an error.
                        string suffix = AppState.statusText;
                        if (!string.IsNullOrWhiteSpace(suffix))
                        {
                            var appDataRoot = ValnoTix.Storage.StoragePath.Combine(prefix.Label, suffix.Trim());
                            if (ServiceFileManager.DirectoryExists(appDataRoot))
                            {
                                foreach (var entry in provider.EnumerateFiles(appDataRoot, ResourceStringTable.GetString(34925), false))
                                {
                                    if (entry != null && !string.IsNullOrEmpty(entry.FullPath))
                                    {
                                        applicationPaths.Add(entry.FullPath);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in either enumeration discards every path already gathered for
                        // this label, not just the ones from the failing directory.
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(34874) + prefix.Label + ResourceStringTable.GetString(58251) + ex.Message, EventLogEntryType.Warning, 674);
                        hasErrors = true;
                        continue;
                    }

                    // A directory with no matching files is logged but does not set hasErrors.
                    if (applicationPaths.Count == 0)
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(58185) + prefix.Label, EventLogEntryType.Information, 675);
                        continue;
                    }

                    foreach (var path in applicationPaths)
                    {
                        SharedContainerDefinition definition = null;

                        try
                        {
                            // LoadDefinition lets read and parse errors propagate to the catch
                            // here.
                            definition = LoadDefinition(path);
                        }
                        catch (Exception ex)
                        {
                            // An unreadable definition is skipped and marks the run as
                            // incomplete.
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(58106) + path + ResourceStringTable.GetString(58064) + ex.Message, EventLogEntryType.Warning, 676);
                            hasErrors = true;
                            continue;
                        }

                        // The first definition in enumeration order wins. Later ones with the same
                        // name are logged with both paths and dropped, and they do not set
                        // hasErrors.
                        if (applications.ContainsKey(definition.Name))
                        {
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(58007) + definition.Name + ResourceStringTable.GetString(57966) + applications[definition.Name].SourcePath + ResourceStringTable.GetString(58843) + path + ResourceStringTable.GetString(58822),
                                EventLogEntryType.Warning,
                                677);
                            continue;
                        }

                        applications.Add(definition.Name, new PendingDefinition { Definition = definition, SourcePath = path });

                        NorreVik.ClientLog.WriteEntryWithId(
                            ResourceStringTable.GetString(58738) + path + ResourceStringTable.GetString(58626) + definition.Name + ResourceStringTable.GetString(59152) + string.Join(ResourceStringTable.GetString(59097), definition.PackageFamilyNames),
                            EventLogEntryType.Information,
                            678);
                    }
                }
            }

            List<SharedContainerInfo> existing = null;

            try
            {
                // If the existing containers cannot be listed, the run ends before any create,
                // cache write or removal.
                existing = SharedContainerHelper.GetProvisioningContainers();
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(59010) + ex.Message, EventLogEntryType.Warning, 679);
                return;
            }

            // Creates the cache folder up front; SaveCachedDefinition also calls EnsureFolder
            // before each write.
            EnsureFolder();

            foreach (var declaration in applications.Values)
            {
                SharedContainerInfo container;
                SharedContainerOperationResult result;

                // Takes the first existing container whose name matches, ignoring case.
                container = existing.FirstOrDefault(c => string.Equals(c.Name, declaration.Definition.Name, StringComparison.OrdinalIgnoreCase));

                try
                {
                    if (container == null)
                    {
                        // A missing container is created with false as the third argument; the
                        // mismatch branch below passes true.
                        result = SharedContainerHelper.CreateContainer(declaration.Definition.Name, declaration.Definition.PackageFamilyNames, false);

                        if (result.Success)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(59846) + declaration.Definition.Name + ResourceStringTable.GetString(59509) + declaration.SourcePath + ResourceStringTable.GetString(59449) + string.Join(ResourceStringTable.GetString(59097), declaration.Definition.PackageFamilyNames),
                                EventLogEntryType.Information,
                                680);
                            // The cache file is written only after a successful create. A failed
                            // create leaves no cache entry, so that name stays out of later
                            // removal unless an older file exists.
                            SaveCachedDefinition(declaration.Definition);
                        }
                        else
                        {
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(59437) + declaration.Definition.Name + ResourceStringTable.GetString(59401) + declaration.SourcePath + ResourceStringTable.GetString(59392) + result.Describe(),
                                EventLogEntryType.Warning,
                                679);
                        }
                    }
                    else if (!SharedContainerHelper.AreFamilyNameSetsEqual(container.PackageFamilyNames, declaration.Definition.PackageFamilyNames))
                    {
                        // Runs when the helper reports that the existing and declared family-name
                        // sets differ; the log records the old and the new sets.
                        result = SharedContainerHelper.CreateContainer(declaration.Definition.Name, declaration.Definition.PackageFamilyNames, true);

                        if (result.Success)
                        {
                            NorreVik.ClientLog.WriteEntryWithId(
                                ResourceStringTable.GetString(59846) + declaration.Definition.Name + ResourceStringTable.GetString(60314) + string.Join(ResourceStringTable.GetString(59097), container.PackageFamilyNames) + ResourceStringTable.GetString(60175) + string.Join(ResourceStringTable.GetString(59097), declaration.Definition.PackageFamilyNames),
                                EventLogEntryType.Information,
                                681);
                            SaveCachedDefinition(declaration.Definition);
                        }
                        else
                        {
                            NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(60132) + declaration.Definition.Name + ResourceStringTable.GetString(59935) + result.Describe(), EventLogEntryType.Warning, 679);
                        }
                    }
                    else
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(59846) + declaration.Definition.Name + ResourceStringTable.GetString(60501), EventLogEntryType.Information, 682);

                        // An unchanged container gets a cache file only if none exists. This makes
                        // containers that match but were never cached eligible for removal in
                        // later runs.
                        if (!File.Exists(GetCachedDefinitionPath(declaration.Definition.Name)))
                        {
                            SaveCachedDefinition(declaration.Definition);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one declaration is logged and the loop moves on. It does not
                    // set hasErrors, so removal can still run.
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(60987) + declaration.Definition.Name + ResourceStringTable.GetString(53756) + ex.Message, EventLogEntryType.Warning, 679);
                }
            }

            if (hasErrors)
            {
                // Removal is skipped for the whole run when any scan step failed, because
                // applications may be incomplete.
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(53750), EventLogEntryType.Information, 683);
                return;
            }

            // Each cached definition whose name is no longer declared is stale and is removed,
            // along with its container if one still exists.
            foreach (var path in GetCachedDefinitionFiles())
            {
                SharedContainerDefinition definition = null;

                try
                {
                    // Cache files sit in a local folder, so they are read with File directly
                    // rather than through the storage provider.
                    using (var stream = File.OpenRead(path))
                    {
                        definition = SharedContainerHelper.ReadDefinition(stream);
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable cache file is left in place and is tried again on the next
                    // run.
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(53586) + path + ResourceStringTable.GetString(53546) + ex.Message, EventLogEntryType.Warning, 676);
                    continue;
                }

                // Declared names keep their cache files and containers. The dictionary lookup
                // ignores case here as well.
                if (applications.ContainsKey(definition.Name))
                {
                    continue;
                }

                var container = existing.FirstOrDefault(c => string.Equals(c.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
                // When the container is already gone, only the stale cache file is deleted.
                if (container == null)
                {
                    DeleteFile(path);
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(59846) + definition.Name + ResourceStringTable.GetString(53499), EventLogEntryType.Information, 684);
                    continue;
                }

                try
                {
                    var result = SharedContainerHelper.DeleteProvisioningContainer(container.Id);
                    // The cache file is deleted when the delete succeeds, or when Status matches a
                    // resource-table value ignoring case. Otherwise the file stays, so the
                    // deletion is tried again next run.
                    if (result.Success || string.Equals(result.Status, ResourceStringTable.GetString(53382), StringComparison.OrdinalIgnoreCase))
                    {
                        DeleteFile(path);
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(59846) + definition.Name + ResourceStringTable.GetString(51881), EventLogEntryType.Information, 684);
                    }
                    else
                    {
                        NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(79215) + definition.Name + ResourceStringTable.GetString(79159) + result.Describe(), EventLogEntryType.Warning, 685);
                    }
                }
                catch (Exception ex)
                {
                    NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(79015) + definition.Name + ResourceStringTable.GetString(79475) + ex.Message, EventLogEntryType.Warning, 685);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the API is absent and null when listing throws, so callers
        /// can tell these cases apart. Null or empty names are dropped.
        /// </summary>
        internal static List<string> GetContainerNames()
        {
            if (!SharedContainerHelper.IsSharedContainerApiPresent())
            {
                return new List<string>();
            }

            try
            {
                return SharedContainerHelper.GetProvisioningContainers().Select(c => c.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the file through the provider chosen for its path, the same way the scan
        /// enumerated it. The stream is disposed once reading finishes, and any exception reaches
        /// the caller.
        /// </summary>
        private static SharedContainerDefinition LoadDefinition(string a)
        {
            using (var stream = ValnoTix.Storage.StorageProvider.ForPath(a).OpenRead(a))
            {
                return SharedContainerHelper.ReadDefinition(stream);
            }
        }

        /// <summary>
        /// A failure is logged, not thrown. A later cache save into the missing folder then fails
        /// and is logged separately.
        /// </summary>
        private static void EnsureFolder()
        {
            try
            {
                if (!Directory.Exists(SharedContainersFolder))
                {
                    Directory.CreateDirectory(SharedContainersFolder);
                }
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(76840) + SharedContainersFolder + ResourceStringTable.GetString(77796) + ex.Message, EventLogEntryType.Warning, 676);
            }
        }

        /// <summary>
        /// Lists only the top level of the folder, using a resource-table pattern. Any error yields
        /// an empty sequence, so the removal phase does nothing instead of failing.
        /// </summary>
        private static IEnumerable<string> GetCachedDefinitionFiles()
        {
            try
            {
                if (!Directory.Exists(SharedContainersFolder))
                {
                    return Enumerable.Empty<string>();
                }

                return Directory.GetFiles(SharedContainersFolder, ResourceStringTable.GetString(77760), SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes '_'. For example, "a/b" becomes
        /// "a_b", so "a/b" and "a_b" share one cache file. A resource-table suffix is then
        /// appended.
        /// </summary>
        private static string GetCachedDefinitionPath(string a)
        {
            var name = a;
            foreach (var character in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(character, '_');
            }

            return Path.Combine(SharedContainersFolder, name + ResourceStringTable.GetString(77386));
        }

        /// <summary>
        /// Errors are logged, not thrown, so a container can exist with no cache file and then stay
        /// out of removal.
        /// </summary>
        private static void SaveCachedDefinition(SharedContainerDefinition a)
        {
            try
            {
                EnsureFolder();
                SharedContainerHelper.BuildDefinitionXml(a).Save(GetCachedDefinitionPath(a.Name));
            }
            catch (Exception ex)
            {
                NorreVik.ClientLog.WriteEntryWithId(ResourceStringTable.GetString(77328) + a.Name + ResourceStringTable.GetString(70088) + ex.Message, EventLogEntryType.Warning, 676);
            }
        }

        /// <summary>
        /// Any delete error is swallowed silently, and a missing file is ignored.
        /// </summary>
        private static void DeleteFile(string a)
        {
            try
            {
                if (File.Exists(a))
                {
                    File.Delete(a);
                }
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// A container as reported by SharedContainerHelper. Name is matched against definitions, and
    /// Id is what gets passed to DeleteProvisioningContainer.
    /// </summary>
    public class SharedContainerInfo
    {
        private string a;
        private string b;
        /// <summary>
        /// Starts as an empty list, but the setter accepts any value, including null.
        /// </summary>
        private List<string> c = new List<string>();

        public string Id
        {
            get
            {
                return a;
            }
            set
            {
                a = value;
            }
        }

        public string Name
        {
            get
            {
                return b;
            }
            set
            {
                b = value;
            }
        }

        public List<string> PackageFamilyNames
        {
            get
            {
                return c;
            }
            set
            {
                c = value;
            }
        }
    }
    /// <summary>
    /// A parsed definition. Name is both the dictionary key during a run and the source of the
    /// cache file name.
    /// </summary>
    public class SharedContainerDefinition
    {
        private string a;
        private List<string> b = new List<string>();

        public string Name
        {
            get
            {
                return a;
            }
            set
            {
                a = value;
            }
        }

        public List<string> PackageFamilyNames
        {
            get
            {
                return b;
            }
            set
            {
                b = value;
            }
        }
    }
    /// <summary>
    /// The outcome of a helper operation. Synchronize reads Success and Status to decide its next
    /// step and logs Describe when an operation fails.
    /// </summary>
    public class SharedContainerOperationResult
    {
        /// <summary>
        /// Backs Success.
        /// </summary>
        private bool adm;
        private string b;
        /// <summary>
        /// Null when no HResult was recorded, in which case Describe leaves it out.
        /// </summary>
        private int? c;
        private string d;

        public bool Success
        {
            get
            {
                return adm;
            }
            set
            {
                adm = value;
            }
        }

        public string Status
        {
            get
            {
                return b;
            }
            set
            {
                b = value;
            }
        }

        public int? HResult
        {
            get
            {
                return c;
            }
            set
            {
                c = value;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return d;
            }
            set
            {
                d = value;
            }
        }

        /// <summary>
        /// Starts with a prefix plus Status, or a fallback when Status is null. It then appends the
        /// HResult, formatted with a resource-table format string, if one is set, and the error
        /// message if it is non-empty. For example, a null Status with an HResult and no message
        /// gives prefix, fallback, separator and formatted code.
        /// </summary>
        public string Describe()
        {
            string message = ResourceStringTable.GetString(38352) + (Status ?? ResourceStringTable.GetString(38343));
            if (HResult.HasValue)
            {
                message += ResourceStringTable.GetString(38335) + HResult.Value.ToString(ResourceStringTable.GetString(38316));
            }
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                message += ResourceStringTable.GetString(38319) + ErrorMessage;
            }
            return message;
        }
    }
}
