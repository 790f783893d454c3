using System;
using System.Diagnostics;
using System.IO;
using ValnoTix.Storage;

namespace NorreVik
{
    /// <summary>
    /// The agent's own files and folders, and existence checks that work on local, UNC and Azure
    /// paths alike. The checks never throw: an unreachable path counts as missing.
    /// </summary>
    internal static class ServiceFileManager
    {
        /// <summary>
        /// Ends with a separator, so file and folder names can be appended directly.
        /// </summary>
        internal static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValnoTix") + Path.DirectorySeparatorChar;

        internal static readonly string TempDirectory = Path.Combine(DataDirectory, "Temp");

        /// <summary>
        /// The shared package configuration as last copied from the launcher path.
        /// </summary>
        internal static readonly string SharedFilePath = Path.Combine(DataDirectory, "SharedConfig.xml");

        /// <summary>
        /// Local copies of the user-state roaming rules and key file (SettingsSync.PrepareStorageDirectory).
        /// </summary>
        internal static readonly string CacheFilePath = Path.Combine(DataDirectory, ConfigPaths.UserStateRoamingRulesFileName);

        internal static readonly string ConfigCopyPath = Path.Combine(DataDirectory, ConfigPaths.UserStateKeyFileName);

        /// <summary>
        /// The agent's settings file, shipped beside the executable.
        /// </summary>
        internal static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorreVik.settings.xml");

        internal static void EnsureDataDirectories()
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                Directory.CreateDirectory(TempDirectory);
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntry(DataDirectory + ": " + ex.Message, EventLogEntryType.Warning);
            }
        }

        internal static bool DirectoryExists(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return StorageDiagnostics.TryDirectoryExists(path, out _);
        }

        internal static bool FileExists(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                return StorageProvider.ForPath(path).FileExists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The local copy of the package options file (PathConfiguration.LogDirectory, from the
        /// launcher path) whose nodes exclude packages from the deploy and attach passes.
        /// </summary>
        internal static readonly string ReportFilePath = Path.Combine(DataDirectory, ConfigPaths.PackageOptionsFileName);

        /// <summary>
        /// Refreshes ReportFilePath from the configured package options file when that file is
        /// newer; an unreachable source leaves the last copy in place.
        /// </summary>
        internal static void CheckReportFile()
        {
            RefreshLocalCopy(PathConfiguration.LogDirectory, ReportFilePath);
        }

        /// <summary>
        /// The local copy of the machine-group rules file (PathConfiguration.LogFilePath).
        /// </summary>
        internal static readonly string ServiceLogPath = Path.Combine(DataDirectory, ConfigPaths.MachineGroupsFileName);

        internal static void CheckServiceLog()
        {
            RefreshLocalCopy(PathConfiguration.LogFilePath, ServiceLogPath);
        }

        /// <summary>
        /// Refreshes SharedFilePath from the configured file (PathConfiguration.ProgramDataPath).
        /// </summary>
        internal static void RefreshSharedFiles()
        {
            RefreshLocalCopy(PathConfiguration.ProgramDataPath, SharedFilePath);
        }

        /// <summary>
        /// Copies source over the local copy when the source is newer; an unreachable source
        /// leaves the last copy in place.
        /// </summary>
        private static void RefreshLocalCopy(string source, string localCopy)
        {
            try
            {
                if (!FileExists(source))
                    return;
                DateTime sourceTime = GetEntryWriteTime(source);
                if (File.Exists(localCopy) && sourceTime != DateTime.MinValue && File.GetLastWriteTimeUtc(localCopy) >= sourceTime)
                    return;
                CopyFileWithTimestamp(source, localCopy);
            }
            catch (Exception ex)
            {
                NorreVik.MainLog.WriteEntry(localCopy + ": " + ex.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// True when both files (local, UNC or Azure) can be read and hold the same bytes.
        /// </summary>
        internal static bool FilesAreIdentical(string first, string second)
        {
            try
            {
                using (Stream a = File.Exists(first) ? File.OpenRead(first) : StorageProvider.ForPath(first).OpenRead(first))
                using (Stream b = File.Exists(second) ? File.OpenRead(second) : StorageProvider.ForPath(second).OpenRead(second))
                {
                    byte[] bufferA = new byte[81920];
                    byte[] bufferB = new byte[81920];
                    while (true)
                    {
                        int readA = ReadFull(a, bufferA);
                        int readB = ReadFull(b, bufferB);
                        if (readA != readB)
                            return false;
                        if (readA == 0)
                            return true;
                        for (int i = 0; i < readA; i++)
                        {
                            if (bufferA[i] != bufferB[i])
                                return false;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static int ReadFull(Stream stream, byte[] buffer)
        {
            int total = 0;
            int read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }

        /// <summary>
        /// Last write time (UTC) of a local, UNC or Azure file; DateTime.MinValue when unknown.
        /// </summary>
        internal static DateTime GetEntryWriteTime(string path)
        {
            if (string.IsNullOrEmpty(path))
                return DateTime.MinValue;
            try
            {
                if (File.Exists(path))
                    return File.GetLastWriteTimeUtc(path);
                IStorageProvider provider = StorageProvider.ForPath(path);
                string folder = StoragePath.GetDirectoryName(path);
                string name = Path.GetFileName(path.Replace('\\', '/'));
                foreach (StorageEntry entry in provider.EnumerateFiles(folder, name, false))
                {
                    if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                        return entry.LastWriteTimeUtc;
                }
            }
            catch
            {
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Copies a local, UNC or Azure file to a local path and gives the copy the source's write
        /// time, so later comparisons by write time see them as equal.
        /// </summary>
        internal static void CopyFileWithTimestamp(string source, string destination)
        {
            string folder = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            DateTime sourceTime = GetEntryWriteTime(source);
            if (File.Exists(source))
            {
                File.Copy(source, destination, true);
            }
            else
            {
                using (Stream input = StorageProvider.ForPath(source).OpenRead(source))
                using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write))
                {
                    input.CopyTo(output);
                }
            }
            if (sourceTime != DateTime.MinValue)
                File.SetLastWriteTimeUtc(destination, sourceTime);
        }

        /// <summary>
        /// A local file is used in place; a remote one is copied into TempDirectory. Returns the
        /// path to read, or null when the file cannot be reached.
        /// </summary>
        internal static string ResolveLocalCopy(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            if (File.Exists(path) && !path.StartsWith(@"\\", StringComparison.Ordinal))
                return path;
            if (!FileExists(path))
                return null;
            string copy = Path.Combine(TempDirectory, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(path.Replace('\\', '/')));
            CopyFileWithTimestamp(path, copy);
            return copy;
        }

        /// <summary>
        /// Deletes a copy made by ResolveLocalCopy; a copy that is the original itself is kept.
        /// </summary>
        internal static void DeleteIfDifferent(string original, string copy)
        {
            if (string.IsNullOrEmpty(copy) || string.Equals(original, copy, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                File.Delete(copy);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies a share's shared content cache (Cache\ContentCache.json, or the fallback folder)
        /// to its local cache file (AppControlDeployer.GetCacheFilePath) when the share's copy is
        /// newer. Without a reachable share copy the last local copy is used.
        /// </summary>
        internal static bool SyncFileFromSource(string sharePath, out string cacheFilePath, out bool isAppAttachShare, out string error, out string requestedShare)
        {
            requestedShare = sharePath;
            isAppAttachShare = false;
            error = null;
            cacheFilePath = AppControlDeployer.GetCacheFilePath(sharePath);
            try
            {
                string source = StoragePath.Combine(SharedContentCacheFile.GetRootPath(sharePath), SharedContentCacheFile.Filename);
                if (!FileExists(source))
                {
                    source = StoragePath.Combine(SharedContentCacheFile.GetFallbackPath(sharePath), SharedContentCacheFile.Filename);
                    isAppAttachShare = true;
                }
                if (FileExists(source))
                {
                    DateTime sourceTime = GetEntryWriteTime(source);
                    if (!File.Exists(cacheFilePath) || sourceTime == DateTime.MinValue || File.GetLastWriteTimeUtc(cacheFilePath) < sourceTime)
                        CopyFileWithTimestamp(source, cacheFilePath);
                    return true;
                }
                if (File.Exists(cacheFilePath))
                    return true;
                error = source;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
